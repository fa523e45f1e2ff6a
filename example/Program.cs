/*
 * Takes the first argument as the user name and any others as roles, initialises the API once, and
 * makes every lookup, start and completion with that same user and role set; each completion gets
 * a made-up web request and response, and the redirect set on the response is printed.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using Workflows;

/// <summary>
/// Does a site's part: lists the workflows a user may start, starts the first one, then completes
/// each task the user may see until none is left.
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: Example <user name> [role ...]");
            return;
        }
        string userName = args[0];
        string[] roles = args.Skip(1).ToArray();
        API.Init();

        Data.WorkflowsListDataTable workflows = UserActivitiesData.GetListOfWorkflows(userName, roles);
        if (workflows.Rows.Count == 0)
        {
            Console.WriteLine(userName + " may see no workflow.");
            return;
        }
        foreach (Data.WorkflowsListRow workflow in workflows.Rows)
            Console.WriteLine("Workflow {0}: {1}", workflow["ID"], workflow.TypeName);
        // Only row 0 is started; ID is read through the indexer and unboxed as int, the type the
        // table declares for that column.
        Guid workflowGuid = API.StartWorkflow(UserActivitiesData.GetWorkflow((int)workflows.Rows[0]["ID"]));
        Console.WriteLine("Started " + workflowGuid);

        Data.UserActivitiesDataTable tasks;
        // The list is queried afresh after each completion and the loop stops only on an empty
        // result, so tasks of any workflow this user sees are completed, not just the one started
        // above.
        while ((tasks = UserActivitiesData.GetUserActivities(userName, roles)).Rows.Count > 0)
        {
            DataRow task = tasks.Rows[0];
            Console.WriteLine("{0} {1} {2}", task["Description"], task["PageUrl"], task["ActivityData"]);
            DataSet data = new DataSet("Form");
            data.Tables.Add("Fields").Columns.Add("CompletedBy");
            data.Tables[0].Rows.Add(userName);
            // A response over a StringWriter lets CompleteActivity set RedirectLocation without a
            // web server.
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            API.CompleteActivity(new Guid((string)task["WorkflowGuid"]), new Guid((string)task["ActivityGuid"]), data, context.Request, context.Response);
            Console.WriteLine("Redirected to " + context.Response.RedirectLocation);
        }
    }
}
