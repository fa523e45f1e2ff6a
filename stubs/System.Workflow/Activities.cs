// Stand-in for Windows Workflow Foundation's System.Workflow.ComponentModel and .Activities, which
// Mono lacks: only the members this project calls. Property values and bindings are kept by name.
using System.Collections.Generic;
using System.Workflow.Runtime;

namespace System.Workflow.ComponentModel.Compiler { }
namespace System.Workflow.ComponentModel.Serialization { }
namespace System.Workflow.ComponentModel.Design { }
namespace System.Workflow.Activities.Rules { }

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus { Executing, Closed }

    public class DependencyProperty
    {
        public string Name { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty { Name = name };
        }
    }

    /// <summary>
    /// Binds a property, both ways, to the property Path of the activity Name in the same workflow.
    /// </summary>
    [Serializable]
    public class ActivityBind
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    public class Activity
    {
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private Dictionary<string, ActivityBind> binds = new Dictionary<string, ActivityBind>();
        [NonSerialized]
        internal CompositeActivity parent;
        internal Guid instanceId;

        public string Name { get; set; }

        protected Guid WorkflowInstanceId
        {
            get { return parent == null ? instanceId : parent.WorkflowInstanceId; }
        }

        public void SetBinding(DependencyProperty dependencyProperty, ActivityBind bind)
        {
            binds[dependencyProperty.Name] = bind;
        }

        public object GetValue(DependencyProperty dependencyProperty)
        {
            ActivityBind bind;
            object value;
            if (binds.TryGetValue(dependencyProperty.Name, out bind))
            {
                Activity source = parent.Activities.Find(a => a.Name == bind.Name);
                return source.GetType().GetProperty(bind.Path).GetValue(source, null);
            }
            values.TryGetValue(dependencyProperty.Name, out value);
            return value;
        }

        public void SetValue(DependencyProperty dependencyProperty, object value)
        {
            ActivityBind bind;
            if (binds.TryGetValue(dependencyProperty.Name, out bind))
            {
                Activity source = parent.Activities.Find(a => a.Name == bind.Name);
                source.GetType().GetProperty(bind.Path).SetValue(source, value, null);
            }
            else
                values[dependencyProperty.Name] = value;
        }

        protected virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }

        internal ActivityExecutionStatus Run(ActivityExecutionContext executionContext)
        {
            return Execute(executionContext);
        }
    }

    public class CompositeActivity : Activity
    {
        public List<Activity> Activities = new List<Activity>();

        protected bool CanModifyActivities { get; set; }
    }

    public class FaultHandlersActivity : CompositeActivity { }

    public class CancellationHandlerActivity : CompositeActivity { }

    /// <summary>
    /// Handed to the running activity and to its queue's subscriber; CloseActivity goes on with the
    /// workflow's next activity.
    /// </summary>
    public class ActivityExecutionContext
    {
        private Activities.SequentialWorkflowActivity root;

        internal ActivityExecutionContext(Activities.SequentialWorkflowActivity root)
        {
            this.root = root;
        }

        public T GetService<T>()
        {
            return (T)(object)root.queuingService;
        }

        public void CloseActivity()
        {
            root.RunNext(this);
        }
    }
}

namespace System.Workflow.Activities
{
    using System.Workflow.ComponentModel;

    /// <summary>
    /// Runs its activities in order; one that stays Executing holds the sequence until it closes.
    /// Fault and cancellation handlers are not part of the sequence. It holds the instance's queues.
    /// </summary>
    public class SequentialWorkflowActivity : CompositeActivity
    {
        private int current = -1;
        internal WorkflowQueuingService queuingService = new WorkflowQueuingService();

        internal bool Completed
        {
            get { return current >= Activities.Count; }
        }

        internal void RunNext(ActivityExecutionContext executionContext)
        {
            while (++current < Activities.Count)
            {
                Activity activity = Activities[current];
                if (!(activity is FaultHandlersActivity || activity is CancellationHandlerActivity)
                    && activity.Run(executionContext) == ActivityExecutionStatus.Executing)
                    return;
            }
        }
    }
}
