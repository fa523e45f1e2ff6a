/*
 * Execute and OnQueueItemAvailable split one task across two runs of the workflow: the first
 * creates the queue and records the call that writes the task row, the second takes the enqueued
 * result and closes the activity.
 */
using System;
using System.Data;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;

namespace Workflows
{
    /// <summary>
    /// A user's task. On Execute it waits on a queue named by a new activity guid until
    /// API.CompleteActivity enqueues the completed DataSet. Its task row is written when the
    /// instance is persisted, in the same transaction.
    /// </summary>
    public class UserActivity : Activity
    {
        /// <summary>
        /// Reading and writing DataSet through GetValue and SetValue lets an ActivityBind route it
        /// to another activity's property.
        /// </summary>
        public static DependencyProperty DataSetProperty = DependencyProperty.Register("DataSet", typeof(DataSet), typeof(UserActivity));

        private API.DbAccessCallDetails createUserActivity;

        public DataSet DataSet
        {
            get { return (DataSet)GetValue(DataSetProperty); }
            set { SetValue(DataSetProperty, value); }
        }

        public string Description { get; set; }
        public string PageUrl { get; set; }
        public string ReturnPageUrl { get; set; }
        public string RolesList { get; set; }
        public string UsersList { get; set; }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            Guid activityGuid = Guid.NewGuid();
            // The queue is named by the guid's string form, so the result must be enqueued under
            // that same string.
            executionContext.GetService<WorkflowQueuingService>().CreateWorkflowQueue(activityGuid.ToString(), true).QueueItemAvailable += OnQueueItemAvailable;
            createUserActivity = new API.DbAccessCallDetails(new API.CreateUserActivityDel(API.CreateUserActivity),
                new object[] { WorkflowInstanceId, activityGuid, RolesList, UsersList, Description, DataSet, PageUrl, ReturnPageUrl, GetType().FullName });
            // Returning Executing leaves the activity open, so the sequence waits here until
            // OnQueueItemAvailable closes it.
            return ActivityExecutionStatus.Executing;
        }

        private void OnQueueItemAvailable(object sender, QueueEventArgs e)
        {
            ActivityExecutionContext executionContext = (ActivityExecutionContext)sender;
            WorkflowQueuingService queuingService = executionContext.GetService<WorkflowQueuingService>();
            // The dequeued item must be an ActivityCompletedEventArgs; its ActivityData replaces
            // DataSet, passing through any binding set on the property.
            DataSet = ((ActivityCompletedEventArgs)queuingService.GetWorkflowQueue(e.QueueName).Dequeue()).ActivityData;
            // Deleting the queue before closing keeps a later delivery from reaching this
            // activity.
            queuingService.DeleteWorkflowQueue(e.QueueName);
            executionContext.CloseActivity();
        }
    }
}
