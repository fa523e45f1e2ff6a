// Stand-in for Windows Workflow Foundation's System.Workflow.Runtime and .Hosting, which Mono lacks:
// only the members this project calls. Instances run on the calling thread and persist in
// PostgreSQL (schema: InstanceState.sql).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime.Hosting;
using Npgsql;

namespace System.Workflow.Runtime
{
    public interface IPendingWork { }

    public class WorkflowRuntime
    {
        private List<WorkflowRuntimeService> services = new List<WorkflowRuntimeService>();
        internal Dictionary<Guid, WorkflowInstance> loaded = new Dictionary<Guid, WorkflowInstance>();

        public void AddService(WorkflowRuntimeService service)
        {
            service.Runtime = this;
            services.Add(service);
        }

        public T GetService<T>()
        {
            return services.OfType<T>().First();
        }

        // The services need nothing started.
        public void StartRuntime() { }

        public WorkflowInstance CreateWorkflow(Type workflowType)
        {
            SequentialWorkflowActivity root = (SequentialWorkflowActivity)Activator.CreateInstance(workflowType);
            root.instanceId = Guid.NewGuid();
            return loaded[root.instanceId] = new WorkflowInstance(this, root);
        }

        /// <summary>
        /// The loaded instance, else the persisted one; an unknown id throws.
        /// </summary>
        public WorkflowInstance GetWorkflow(Guid instanceId)
        {
            WorkflowInstance instance;
            if (!loaded.TryGetValue(instanceId, out instance))
                instance = loaded[instanceId] = new WorkflowInstance(this, GetService<SqlWorkflowPersistenceService>().Load(instanceId));
            return instance;
        }
    }

    public class WorkflowInstance
    {
        private WorkflowRuntime runtime;
        private SequentialWorkflowActivity root;
        private bool starting;

        internal WorkflowInstance(WorkflowRuntime runtime, SequentialWorkflowActivity root)
        {
            this.runtime = runtime;
            this.root = root;
            foreach (Activity activity in root.Activities)
                activity.parent = root;
        }

        public Guid InstanceId
        {
            get { return root.instanceId; }
        }

        // The workflow runs at the next RunWorkflow.
        public void Start()
        {
            starting = true;
        }

        /// <summary>
        /// The stub ignores pendingWork and workItem; in Windows Workflow Foundation the pending
        /// work is added to the instance's work batch and committed with it.
        /// </summary>
        public void EnqueueItem(IComparable queueName, object item, IPendingWork pendingWork, object workItem)
        {
            root.queuingService.GetWorkflowQueue(queueName).items.Enqueue(item);
        }

        public void Unload()
        {
            if (root.Completed)
                throw new InvalidOperationException("The workflow has completed.");
            runtime.GetService<SqlWorkflowPersistenceService>().Save(root);
            runtime.loaded.Remove(InstanceId);
        }

        internal void Run()
        {
            ActivityExecutionContext executionContext = new ActivityExecutionContext(root);
            if (starting)
            {
                starting = false;
                root.RunNext(executionContext);
            }
            foreach (KeyValuePair<IComparable, WorkflowQueue> queue in root.queuingService.queues.ToList())
                queue.Value.Deliver(executionContext, queue.Key);
            if (root.Completed)
            {
                runtime.GetService<SqlWorkflowPersistenceService>().Delete(InstanceId);
                runtime.loaded.Remove(InstanceId);
            }
        }
    }

    [Serializable]
    public class WorkflowQueuingService
    {
        internal Dictionary<IComparable, WorkflowQueue> queues = new Dictionary<IComparable, WorkflowQueue>();

        /// <summary>
        /// The transactional flag is ignored and an existing queue of that name is silently
        /// replaced; the real service refuses a name already in use.
        /// </summary>
        public WorkflowQueue CreateWorkflowQueue(IComparable queueName, bool transactional)
        {
            return queues[queueName] = new WorkflowQueue();
        }

        public WorkflowQueue GetWorkflowQueue(IComparable queueName)
        {
            return queues[queueName];
        }

        public void DeleteWorkflowQueue(IComparable queueName)
        {
            queues.Remove(queueName);
        }
    }

    [Serializable]
    public class WorkflowQueue
    {
        internal Queue<object> items = new Queue<object>();

        public event EventHandler<QueueEventArgs> QueueItemAvailable;

        public object Dequeue()
        {
            return items.Dequeue();
        }

        internal void Deliver(ActivityExecutionContext executionContext, IComparable queueName)
        {
            if (items.Count > 0 && QueueItemAvailable != null)
                QueueItemAvailable(executionContext, new QueueEventArgs { QueueName = queueName });
        }
    }

    public class QueueEventArgs : EventArgs
    {
        public IComparable QueueName { get; internal set; }
    }
}

namespace System.Workflow.Runtime.Hosting
{
    public abstract class WorkflowRuntimeService
    {
        internal WorkflowRuntime Runtime;
    }

    public class ManualWorkflowSchedulerService : WorkflowRuntimeService
    {
        /// <summary>
        /// useActiveTimers is ignored and no timers run here, whereas the real scheduler, given
        /// true, fires delay timers on its own.
        /// </summary>
        public ManualWorkflowSchedulerService(bool useActiveTimers) { }

        /// <summary>
        /// Starts the instance if it was started, hands queued items to their queue's subscriber,
        /// and forgets the instance once its workflow has completed.
        /// </summary>
        public bool RunWorkflow(Guid workflowInstanceId)
        {
            Runtime.GetWorkflow(workflowInstanceId).Run();
            return true;
        }
    }

    /// <summary>
    /// Keeps each instance's activities and queues in the InstanceState table, in the caller's
    /// transaction. It serializes before it opens its connection: serializing may write rows too,
    /// and one open connection at a time keeps the transaction local.
    /// </summary>
    public class SqlWorkflowPersistenceService : WorkflowRuntimeService
    {
        private string connectionString;

        /// <summary>
        /// Only ConnectionString is read, and it is used with Npgsql for PostgreSQL; the real
        /// service keeps state in SQL Server and also reads settings such as UnloadOnIdle.
        /// </summary>
        public SqlWorkflowPersistenceService(NameValueCollection parameters)
        {
            connectionString = parameters["ConnectionString"];
        }

        internal void Save(SequentialWorkflowActivity root)
        {
            MemoryStream state = new MemoryStream();
            new BinaryFormatter(new ActivitySurrogate(), new StreamingContext()).Serialize(state, root);
            Execute("delete from InstanceState where InstanceId = @id; insert into InstanceState values (@id, @state)", root.instanceId, state.ToArray());
        }

        internal SequentialWorkflowActivity Load(Guid instanceId)
        {
            byte[] state = (byte[])Execute("select State from InstanceState where InstanceId = @id", instanceId, null);
            if (state == null)
                throw new InvalidOperationException("No workflow instance " + instanceId + ".");
            return (SequentialWorkflowActivity)new BinaryFormatter(new ActivitySurrogate(), new StreamingContext()).Deserialize(new MemoryStream(state));
        }

        internal void Delete(Guid instanceId)
        {
            Execute("delete from InstanceState where InstanceId = @id", instanceId, null);
        }

        private object Execute(string sql, Guid instanceId, byte[] state)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue("id", instanceId);
                command.Parameters.AddWithValue("state", (object)state ?? DBNull.Value);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        // Activities are not [Serializable]: they are saved field by field.
        private class ActivitySurrogate : SurrogateSelector, ISerializationSurrogate
        {
            public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                selector = this;
                return typeof(Activity).IsAssignableFrom(type) ? this : null;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                foreach (FieldInfo field in Fields(obj))
                    info.AddValue(field.DeclaringType.Name + "." + field.Name, field.GetValue(obj));
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                foreach (FieldInfo field in Fields(obj))
                    field.SetValue(obj, info.GetValue(field.DeclaringType.Name + "." + field.Name, field.FieldType));
                return obj;
            }

            private static IEnumerable<FieldInfo> Fields(object obj)
            {
                for (Type type = obj.GetType(); type != null; type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!field.IsNotSerialized)
                            yield return field;
            }
        }
    }
}
