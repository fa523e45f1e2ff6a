/*
 * Declares in-code typed tables for the catalogue of startable workflows and for the task list,
 * and adapters that read and change them in PostgreSQL through Npgsql. Reads go through the base
 * class's Fill and writes through its Execute. Update inserts rows by position, so the
 * UserActivities columns must keep the order the constructor gives them.
 */
using System;
using System.ComponentModel;
using System.Data;
using Npgsql;

namespace Workflows
{
    /// <summary>
    /// Typed DataSet of the workflows that can be started and of the users' tasks (schema: Data.sql).
    /// </summary>
    public partial class Data : DataSet
    {
        public class WorkflowsListDataTable : DataTable
        {
            public WorkflowsListDataTable()
            {
                TableName = "WorkflowsList";
                // ID is an int primary key, so a Fill into a table that already holds a row with
                // that ID updates that row instead of adding another.
                PrimaryKey = new DataColumn[] { Columns.Add("ID", typeof(int)) };
                foreach (string column in new string[] { "AssemblyName", "TypeName", "UsersList", "RolesList" })
                    Columns.Add(column);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new WorkflowsListRow(builder);
            }
        }

        public class WorkflowsListRow : DataRow
        {
            internal WorkflowsListRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// These getters cast the cell directly, so a DBNull cell throws InvalidCastException;
            /// IsUsersListNull and IsRolesListNull let callers test the two list columns first.
            /// </summary>
            public string AssemblyName { get { return (string)this["AssemblyName"]; } }
            public string TypeName { get { return (string)this["TypeName"]; } }
            public string UsersList { get { return (string)this["UsersList"]; } }
            public string RolesList { get { return (string)this["RolesList"]; } }

            public bool IsUsersListNull() { return IsNull("UsersList"); }
            public bool IsRolesListNull() { return IsNull("RolesList"); }
        }

        public class UserActivitiesDataTable : DataTable
        {
            public UserActivitiesDataTable()
            {
                TableName = "UserActivities";
                PrimaryKey = new DataColumn[] { Columns.Add("ActivityGuid") };
                // These columns, then Completed and ActivityType, give ten in a fixed order that
                // Update's positional insert depends on.
                foreach (string column in new string[] { "WorkflowGuid", "Description", "ActivityData", "RolesList", "UsersList", "PageUrl", "ReturnPageUrl" })
                    Columns.Add(column);
                Columns.Add("Completed", typeof(bool));
                Columns.Add("ActivityType");
            }

            public UserActivitiesRow AddUserActivitiesRow(string ActivityGuid, string WorkflowGuid, string Description, string ActivityData, string RolesList, string UsersList, string PageUrl, string ReturnPageUrl, bool Completed, string ActivityType)
            {
                // Values go to columns by position, in the order the constructor adds them; the
                // cast holds because NewRowFromBuilder creates UserActivitiesRow objects.
                return (UserActivitiesRow)Rows.Add(ActivityGuid, WorkflowGuid, Description, ActivityData, RolesList, UsersList, PageUrl, ReturnPageUrl, Completed, ActivityType);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new UserActivitiesRow(builder);
            }
        }

        public class UserActivitiesRow : DataRow
        {
            internal UserActivitiesRow(DataRowBuilder builder) : base(builder) { }

            public string UsersList { get { return (string)this["UsersList"]; } }
            public string RolesList { get { return (string)this["RolesList"]; } }

            public bool IsUsersListNull() { return IsNull("UsersList"); }
            public bool IsRolesListNull() { return IsNull("RolesList"); }
        }
    }
}

namespace Workflows.DataTableAdapters
{
    /// <summary>
    /// Runs the adapters' SQL on a connection of its own per call, with the values as parameters
    /// @p0, @p1, ...
    /// </summary>
    public abstract class TableAdapter : Component
    {
        private static NpgsqlCommand Command(string sql, object[] values)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, new NpgsqlConnection(Properties.Settings.Default.ASPNETDBConnectionString));
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        protected static T Fill<T>(T table, string sql, params object[] values) where T : DataTable
        {
            // Disposing the command leaves its connection open, hence the second using; the
            // adapter opens the closed connection itself and closes it after filling.
            using (NpgsqlCommand command = Command(sql, values))
            using (command.Connection)
                new NpgsqlDataAdapter(command).Fill(table);
            return table;
        }

        protected static int Execute(string sql, params object[] values)
        {
            using (NpgsqlCommand command = Command(sql, values))
            using (command.Connection)
            {
                command.Connection.Open();
                return command.ExecuteNonQuery();
            }
        }
    }

    public class WorkflowsListTableAdapter : TableAdapter
    {
        public int Fill(Data.WorkflowsListDataTable dataTable)
        {
            // Returns Rows.Count after the fill, which also counts rows already in the table: a
            // table holding 2 rows that receives 3 new IDs returns 5.
            return Fill(dataTable, @"select * from ""WorkflowsList""").Rows.Count;
        }

        public Data.WorkflowsListDataTable GetDataByID(int ID)
        {
            return Fill(new Data.WorkflowsListDataTable(), @"select * from ""WorkflowsList"" where ""ID"" = @p0", ID);
        }
    }

    public class UserActivitiesTableAdapter : TableAdapter
    {
        public Data.UserActivitiesDataTable GetDataNotCompleted()
        {
            // In SQL, not NULL is NULL, so a row whose Completed is NULL is left out along with
            // the completed ones.
            return Fill(new Data.UserActivitiesDataTable(), @"select * from ""UserActivities"" where not ""Completed""");
        }

        public Data.UserActivitiesDataTable GetDataByActivityGuid(string ActivityGuid)
        {
            return Fill(new Data.UserActivitiesDataTable(), @"select * from ""UserActivities"" where ""ActivityGuid"" = @p0", ActivityGuid);
        }

        public int CompleteActivity(string ActivityGuid)
        {
            // Like DeleteUserActivity, returns the number of rows changed, 0 for an unknown guid,
            // without throwing.
            return Execute(@"update ""UserActivities"" set ""Completed"" = true where ""ActivityGuid"" = @p0", ActivityGuid);
        }

        public int DeleteUserActivity(string ActivityGuid)
        {
            return Execute(@"delete from ""UserActivities"" where ""ActivityGuid"" = @p0", ActivityGuid);
        }

        /// <summary>
        /// Stores the rows added to the table.
        /// </summary>
        public int Update(Data.UserActivitiesDataTable dataTable)
        {
            int count = 0;
            // Only rows in the Added state are inserted; modified and deleted rows are ignored.
            // ItemArray supplies @p0 to @p9 in column order, so the database table must have the
            // same ten columns in the same order.
            foreach (DataRow row in dataTable.Select(null, null, DataViewRowState.Added))
                count += Execute(@"insert into ""UserActivities"" values (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", row.ItemArray);
            // AcceptChanges turns the added rows into unchanged ones, so a second Update inserts
            // nothing; if an insert throws, this is skipped, the earlier inserts have already run
            // and every row stays Added.
            dataTable.AcceptChanges();
            return count;
        }
    }
}
