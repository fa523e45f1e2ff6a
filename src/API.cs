/*
 * Hosts Windows Workflow Foundation for a web application around one shared runtime, which Init
 * must build before any other call. StartWorkflow creates an instance from the type named in a
 * workflow-list row, runs it on the calling thread until it idles, and unloads it to the SQL
 * store. CompleteActivity hands a finished form's data to the waiting instance, marks the activity
 * done in the database, runs the instance on and redirects the browser. CreateUserActivity and
 * CancelUserActivity insert and delete the activity rows that UserActivitiesData reads.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.Serialization;
using System.Transactions;
using System.Web;
using Workflows.DataTableAdapters;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Workflow.Runtime.Hosting;

using System.Data;
using System.Data.SqlClient;


namespace Workflows
{
	public static class API
	{
		internal static WorkflowRuntime Runtime;

		public static void Init()
		{
            string connection = ConfigurationManager.ConnectionStrings["WwfExampleConnectionString"].ConnectionString;
            Runtime = new WorkflowRuntime();
            System.Collections.Specialized.NameValueCollection parameters = new System.Collections.Specialized.NameValueCollection();
            parameters.Add("ConnectionString", connection);
            // With UnloadOnIdle false the runtime keeps idle instances in memory, so StartWorkflow
            // and CompleteActivity call Unload themselves to write them to the store.
            parameters.Add("UnloadOnIdle", "false");

            Runtime.AddService(new SqlWorkflowPersistenceService(parameters));
			// The manual scheduler runs an instance only when RunWorkflow is called, on the
			// caller's thread; true turns on active timers so workflow delays still fire.
			Runtime.AddService(new ManualWorkflowSchedulerService(true));
			Runtime.StartRuntime();
		}

		public static Guid StartWorkflow(Data.WorkflowsListRow wf)
		{
			// asm.GetType returns null when TypeName is not in the assembly, and creating the
			// workflow then fails.
			Assembly asm = Assembly.Load(wf.AssemblyName);
			WorkflowInstance instance = Runtime.CreateWorkflow(asm.GetType(wf.TypeName));
			instance.Start();
			// ts.Complete is reached only if the run and unload raise nothing other than the
			// ignored exception; otherwise the scope is disposed uncompleted.
			using (TransactionScope ts = new TransactionScope())
			{
				Runtime.GetService<ManualWorkflowSchedulerService>().RunWorkflow(instance.InstanceId);
				try
				{
					instance.Unload();
				}
				catch (InvalidOperationException) { }
				ts.Complete();
			}
			return instance.InstanceId;
		}

		public static void CompleteActivity(Guid workflowGuid, Guid activityGuid, DataSet activityData, HttpRequest Request, HttpResponse resp)
		{
			// Informo il workflow che l'attività è completata
			WorkflowInstance instance = Runtime.GetWorkflow(workflowGuid);
			// The item goes to the queue named by the activity GUID's string form, so the waiting
			// activity must listen on a queue of that name; it is only queued here and is
			// processed when RunWorkflow runs the instance below.
			instance.EnqueueItem(
			  activityGuid.ToString(),
			  new ActivityCompletedEventArgs(activityData),
			  null,
			  null);

			// Segno l'attività come completata sul db e recupero, dal db, la pagina a cui tornare
			string ReturnPageUrl = null;
            using (TransactionScope ts = new TransactionScope())
            {
                using (UserActivitiesTableAdapter adapter = new UserActivitiesTableAdapter())
                {
                    adapter.CompleteActivity(activityGuid.ToString());
                    ReturnPageUrl = (string)adapter.GetDataByActivityGuid(activityGuid.ToString()).Rows[0]["ReturnPageUrl"];
                    // Example: ApplicationPath "/App" and stored "Default.aspx" give
                    // "/App/Default.aspx", trimmed to "App/Default.aspx" and prefixed back to
                    // "/App/Default.aspx"; at the site root "/" gives "//Default.aspx", which ends
                    // as "/Default.aspx".
                    ReturnPageUrl = "/" + (Request.ApplicationPath + "/" + ReturnPageUrl).Trim('/');
                }

                // Riesumo il workflow
                Runtime.GetService<ManualWorkflowSchedulerService>().RunWorkflow(workflowGuid);

                // Faccio in modo di liberarmene. Se non sono riuscito a prenderlo
                // da nessuna parte, è perché si è concluso, quindi non me ne devo
                // preoccupare oltre.
                try
                {
                    instance.Unload();
                }
                catch (InvalidOperationException) { }
                ts.Complete();
            }

			// E torno alla pagina corretta
			resp.Redirect(ReturnPageUrl);
		}


        public delegate void CreateUserActivityDel(Guid workflowGuid, Guid activityGuid, string rolesList, string usersList, string description, DataSet activityData, string pageUrl, string returnPageUrl, string activityType);
        public static void CreateUserActivity(Guid workflowGuid, Guid activityGuid, string rolesList, string usersList, string description, DataSet activityData, string pageUrl, string returnPageUrl, string activityType)
        {
            using (UserActivitiesTableAdapter adapter = new UserActivitiesTableAdapter())
            {
                string activityDataString = null;
                if (activityData != null)
                    activityDataString = activityData.GetXml();

                Data.UserActivitiesDataTable tbl = new Data.UserActivitiesDataTable();
                // Building the row in a fresh table makes it an added row, so Update below inserts
                // it.
                tbl.AddUserActivitiesRow(activityGuid.ToString(), workflowGuid.ToString(), description, activityDataString, rolesList, usersList, pageUrl, returnPageUrl, false, activityType);

                adapter.Update(tbl);
            }
        }

        public delegate void CancelUserActivityDel(Guid activityGuid);
        public static void CancelUserActivity(Guid activityGuid) {
            using (UserActivitiesTableAdapter adapter = new UserActivitiesTableAdapter())
            {
                adapter.DeleteUserActivity(activityGuid.ToString());
            }
        }


        /* Callback di acquisizioni dati asincroni */

        //Types that hold callback details.
        [Serializable()]
        public class DbAccessCallDetails : ISerializable
        {
            public Delegate fn = null;
            public object[] ps = null;

            public DbAccessCallDetails(Delegate fnParam, object[] psParam)
            {
                fn = fnParam;
                ps = psParam;
            }
            //The constructor for deserialization that is needed implement ISerializable
            public DbAccessCallDetails(SerializationInfo info, StreamingContext context)
            {
                //nothing serialized
            }
            /// <summary>
            /// Serializing this object runs the stored call instead of writing data, so the
            /// callback fires whenever a formatter serializes it; a deserialized copy has fn null
            /// and does nothing.
            /// </summary>
            void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
            {
                //Invoke callback
                if (fn != null) fn.DynamicInvoke(ps);
            }
        }
        /* Fine Callback di acquisizioni dati asincroni */
	}
}
