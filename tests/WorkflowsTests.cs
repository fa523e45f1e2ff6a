/*
 * xUnit tests run the public API against a live database: workflow 1 is started and walked through
 * its five form tasks, a start is rolled back, and hand-made tasks are checked for who sees them
 * and what they store. Start and Create record their guids in lists that Dispose reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Transactions;
using System.Web;
using Xunit;

namespace Workflows.Tests
{
    // Against the database that .ci/run creates; each test finishes or cancels what it starts.
    public class WorkflowsTests : IDisposable
    {
        private static readonly string[] Administrators = { "Administrators" };
        /// <summary>
        /// Workflow guids from Start, which Dispose drives to completion; created holds task guids
        /// from Create, which Dispose cancels.
        /// </summary>
        private List<Guid> started = new List<Guid>();
        private List<Guid> created = new List<Guid>();

        /// <summary>
        /// API.Init runs once for the class, before any instance exists, since xUnit builds a new
        /// instance for each test.
        /// </summary>
        static WorkflowsTests()
        {
            API.Init();
        }

        private Guid Start()
        {
            Guid workflowGuid = API.StartWorkflow(UserActivitiesData.GetWorkflow(1));
            started.Add(workflowGuid);
            return workflowGuid;
        }

        private static Data.UserActivitiesRow Pending(Guid workflowGuid)
        {
            // SingleOrDefault gives null when the workflow has no visible task and throws if it
            // has more than one, so every call also checks that a workflow waits on one task at a
            // time.
            return UserActivitiesData.GetUserActivities("tester", Administrators).Rows.Cast<Data.UserActivitiesRow>()
                .SingleOrDefault(row => (string)row["WorkflowGuid"] == workflowGuid.ToString());
        }

        private static HttpResponse Complete(Guid workflowGuid, Guid activityGuid, DataSet data)
        {
            // A response over a StringWriter lets the API set RedirectLocation with no web server;
            // the caller reads it from the returned response.
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            API.CompleteActivity(workflowGuid, activityGuid, data, context.Request, context.Response);
            return context.Response;
        }

        private Guid Create(string rolesList, string usersList, DataSet data)
        {
            Guid activityGuid = Guid.NewGuid();
            created.Add(activityGuid);
            // A fresh workflow guid that no instance has, so the task belongs to no running
            // workflow and Dispose must cancel it.
            API.CreateUserActivity(Guid.NewGuid(), activityGuid, rolesList, usersList, "Test task.", data, "Page.aspx", "Return.aspx", "Test");
            return activityGuid;
        }

        private static bool Sees(string userName, string[] roles, Guid activityGuid)
        {
            return UserActivitiesData.GetUserActivities(userName, roles).Rows.Cast<DataRow>().Any(row => (string)row["ActivityGuid"] == activityGuid.ToString());
        }

        public void Dispose()
        {
            foreach (Guid workflowGuid in started)
                for (Data.UserActivitiesRow task; (task = Pending(workflowGuid)) != null; )
                    Complete(workflowGuid, new Guid((string)task["ActivityGuid"]), null);
            foreach (Guid activityGuid in created)
                API.CancelUserActivity(activityGuid);
        }

        [Fact]
        public void StartWorkflowLeavesTheFirstFormsTask()
        {
            Data.UserActivitiesRow task = Pending(Start());

            Assert.Equal("Go to Form1.", task["Description"]);
            Assert.Equal("Administrators", task.RolesList);
            Assert.Equal("Default.aspx?page=Form&name=1", task["PageUrl"]);
            Assert.Equal("Default.aspx", task["ReturnPageUrl"]);
        }

        [Fact]
        public void CompleteActivityRunsTheFormsInOrderCarryingTheirData()
        {
            Guid workflowGuid = Start();
            DataSet[] forms = { new DataSet("Form1"), new DataSet("Form2"), new DataSet("Form3"), new DataSet("Form4"), new DataSet("Form5") };
            for (int i = 0; i < 5; i++)
            {
                Data.UserActivitiesRow task = Pending(workflowGuid);
                Assert.Equal("Go to Form" + (i + 1) + ".", task["Description"]);
                // For i = 1 and 2, the task's ActivityData must equal the XML of the form
                // completed just before it: Form2's task carries Form1's data.
                if (i == 1 || i == 2)
                    Assert.Equal(forms[i - 1].GetXml(), task["ActivityData"]);

                HttpResponse response = Complete(workflowGuid, new Guid((string)task["ActivityGuid"]), forms[i]);

                // A ReturnPageUrl of Default.aspx is expected to come back rooted as
                // /Default.aspx.
                Assert.Equal("/Default.aspx", response.RedirectLocation);
                Assert.True((bool)UserActivitiesData.GetUserActivity((string)task["ActivityGuid"])["Completed"]);
            }

            Assert.Null(Pending(workflowGuid));
            // Nothing is left persisted to resume.
            Assert.Throws<InvalidOperationException>(() => Complete(workflowGuid, Guid.NewGuid(), null));
        }

        [Fact]
        public void CompletingAnUnknownActivityThrowsAndTheWorkflowStillWaits()
        {
            Guid workflowGuid = Start();

            // Any exception type is accepted; what matters is that the workflow afterwards still
            // offers Form1 and then moves on to Form2.
            Assert.ThrowsAny<Exception>(() => Complete(workflowGuid, Guid.NewGuid(), null));

            Data.UserActivitiesRow task = Pending(workflowGuid);
            Assert.Equal("Go to Form1.", task["Description"]);
            Complete(workflowGuid, new Guid((string)task["ActivityGuid"]), null);
            Assert.Equal("Go to Form2.", Pending(workflowGuid)["Description"]);
        }

        [Fact]
        public void StartingInATransactionThatRollsBackKeepsNeitherTaskNorState()
        {
            Guid workflowGuid;
            // The scope is disposed without Complete, so it rolls back; neither the task row nor
            // the persisted state may survive, which the later Complete proves by throwing.
            using (new TransactionScope())
                workflowGuid = API.StartWorkflow(UserActivitiesData.GetWorkflow(1));

            Assert.Null(Pending(workflowGuid));
            Assert.Throws<InvalidOperationException>(() => Complete(workflowGuid, Guid.NewGuid(), null));
        }

        [Fact]
        public void ListsOnlyWhatTheUserMaySee()
        {
            Assert.Contains(UserActivitiesData.GetListOfWorkflows("tester", Administrators).Rows.Cast<Data.WorkflowsListRow>(), row => row.TypeName == "Workflows.WorkflowExample");
            Assert.Empty(UserActivitiesData.GetListOfWorkflows("tester", new[] { "Users" }).Rows);

            // Worked cases below: the user list " Ann , Joe " matches CORP\JOE and corp/joe after
            // trimming, case folding and dropping a domain prefix, but not the partial jo; the
            // role list matches ADMIN but not adm; a task with neither list is seen by no one
            // here.
            Guid task = Create("Admin, Users", " Ann , Joe ", null);
            Guid open = Create(null, null, null);

            Assert.Equal("Test task.", UserActivitiesData.GetUserActivity(task.ToString())["Description"]);
            Assert.True(Sees("CORP\\JOE", null, task));
            Assert.True(Sees("corp/joe", new string[0], task));
            Assert.True(Sees("ann", null, task));
            Assert.False(Sees("jo", null, task));
            Assert.True(Sees("tester", new[] { "ADMIN" }, task));
            Assert.False(Sees("tester", new[] { "adm" }, task));
            Assert.False(Sees("tester", null, task));
            Assert.False(Sees("ann", new[] { "admin" }, open));
        }

        [Fact]
        public void CreateStoresTheDataSetsXmlAndCancelDeletesTheTask()
        {
            DataSet data = new DataSet("Data");
            Guid withData = Create("Administrators", null, data);
            Guid withoutData = Create("Administrators", null, null);

            Assert.Equal(data.GetXml(), UserActivitiesData.GetUserActivity(withData.ToString())["ActivityData"]);
            Assert.True(UserActivitiesData.GetUserActivity(withoutData.ToString()).IsNull("ActivityData"));

            API.CancelUserActivity(withData);
            // After cancelling, fetching the task is expected to fail rather than return an empty
            // row.
            Assert.ThrowsAny<Exception>(() => UserActivitiesData.GetUserActivity(withData.ToString()));
        }
    }
}
