/*
 * Defines a sequential workflow of five user steps, Form1 to Form5, run in the order added, each
 * pointing to its numbered form page, limited to the Administrators role and returning to
 * Default.aspx. Form2 and Form3 take their DataSet by binding from the step before, so Form1's
 * data carries forward.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;

namespace Workflows
{
    public sealed class WorkflowExample : SequentialWorkflowActivity
    {
        private UserActivity Form3;
        private UserActivity Form2;
        private FaultHandlersActivity faultHandlersActivity1;
        private CancellationHandlerActivity cancellationHandlerActivity1;
        private UserActivity Form5;
        private UserActivity Form4;
        private UserActivity Form1;

        public WorkflowExample()
        {
            InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            ActivityBind activitybind1 = new ActivityBind();
            ActivityBind activitybind2 = new ActivityBind();
            this.faultHandlersActivity1 = new FaultHandlersActivity();
            this.cancellationHandlerActivity1 = new CancellationHandlerActivity();
            this.Form5 = new UserActivity();
            this.Form4 = new UserActivity();
            this.Form3 = new UserActivity();
            this.Form2 = new UserActivity();
            this.Form1 = new UserActivity();
            // 
            // faultHandlersActivity1
            // 
            this.faultHandlersActivity1.Name = "faultHandlersActivity1";
            // 
            // cancellationHandlerActivity1
            // 
            this.cancellationHandlerActivity1.Name = "cancellationHandlerActivity1";
            // 
            // Form5
            // 
            this.Form5.DataSet = null;
            this.Form5.Description = "Go to Form5.";
            this.Form5.Name = "Form5";
            this.Form5.PageUrl = "Default.aspx?page=Form&name=5";
            this.Form5.ReturnPageUrl = "Default.aspx";
            this.Form5.RolesList = "Administrators";
            this.Form5.UsersList = null;
            // 
            // Form4
            // 
            this.Form4.DataSet = null;
            this.Form4.Description = "Go to Form4.";
            this.Form4.Name = "Form4";
            this.Form4.PageUrl = "Default.aspx?page=Form&name=4";
            this.Form4.ReturnPageUrl = "Default.aspx";
            this.Form4.RolesList = "Administrators";
            this.Form4.UsersList = null;
            // 
            // Form3
            // 
            activitybind1.Name = "Form2";
            activitybind1.Path = "DataSet";
            this.Form3.Description = "Go to Form3.";
            this.Form3.Name = "Form3";
            this.Form3.PageUrl = "Default.aspx?page=Form&name=3";
            this.Form3.ReturnPageUrl = "Default.aspx";
            this.Form3.RolesList = "Administrators";
            this.Form3.UsersList = null;
            this.Form3.SetBinding(UserActivity.DataSetProperty, activitybind1);
            // 
            // Form2
            // 
            activitybind2.Name = "Form1";
            activitybind2.Path = "DataSet";
            this.Form2.Description = "Go to Form2.";
            this.Form2.Name = "Form2";
            this.Form2.PageUrl = "Default.aspx?page=Form&name=2";
            this.Form2.ReturnPageUrl = "Default.aspx";
            this.Form2.RolesList = "Administrators";
            this.Form2.UsersList = null;
            this.Form2.SetBinding(UserActivity.DataSetProperty, activitybind2);
            // 
            // Form1
            // 
            this.Form1.DataSet = null;
            this.Form1.Description = "Go to Form1.";
            this.Form1.Name = "Form1";
            this.Form1.PageUrl = "Default.aspx?page=Form&name=1";
            this.Form1.ReturnPageUrl = "Default.aspx";
            this.Form1.RolesList = "Administrators";
            this.Form1.UsersList = null;
            // 
            // WorkflowExample
            // 
            this.Activities.Add(this.Form1);
            this.Activities.Add(this.Form2);
            this.Activities.Add(this.Form3);
            this.Activities.Add(this.Form4);
            this.Activities.Add(this.Form5);
            this.Activities.Add(this.cancellationHandlerActivity1);
            this.Activities.Add(this.faultHandlersActivity1);
            this.Name = "WorkflowExample";
            this.CanModifyActivities = false;
        }
    }
}
