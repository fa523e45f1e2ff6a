/*
 * Reads workflow definitions and open user activities from the database and keeps only the rows
 * the current user may see. A row is visible when its comma-separated users list names the user,
 * with or without a domain prefix, or its roles list names any of the user's roles. RowWrapper
 * gives both row types the same two fields, so one check, HasAccessToRow, serves both lists. The
 * single-row lookups do no access check.
 */
using System;
using Workflows.DataTableAdapters;

namespace Workflows
{
    public class UserActivitiesData
    {
        public static Data.WorkflowsListDataTable GetListOfWorkflows(string CurrentUserName, string[] UserRoles)
        {
            Data.WorkflowsListDataTable tbl = new Data.WorkflowsListDataTable();
            using (WorkflowsListTableAdapter ada = new WorkflowsListTableAdapter())
            {
                ada.Fill(tbl);
            }

            // Le righe che non posso, le elimino.
            for (int i = tbl.Rows.Count - 1; i >= 0; i--)
            {
                Data.WorkflowsListRow row = (Data.WorkflowsListRow)tbl.Rows[i];
                if (!HasAccessToRow(new RowWrapper(row), CurrentUserName, UserRoles))
                    tbl.Rows.RemoveAt(i);
            }

            return tbl;
        }

        protected static bool TestRolePresence(string RowRolesList, string[] UserRoles)
        {
            if (RowRolesList != null)
            {
                // Example: "Administrators, Editors" becomes ",administrators,editors," and the
                // role "Editors" is sought as ",editors,", so only whole entries match and "Admin"
                // does not.
                string lcRoles = "," + RowRolesList.Trim().Replace(" ", "").ToLower() + ",";
                foreach (string r in UserRoles)
                {
                    if (lcRoles.IndexOf("," + r.ToLower().Replace(" ", "") + ",") != -1)
                        return true;
                }
            }

            return false;
        }

        protected static bool TestUserPresence(string RowUsersList, string userName)
        {
            if (RowUsersList != null)
            {
                // Unlike the role check, spaces are removed only from the list, not from userName.
                string lcUsers = "," + RowUsersList.Trim().Replace(" ", "").ToLower() + ",";
                if (lcUsers.IndexOf("," + userName.ToLower() + ",") != -1)
                    return true;
            }

            return false;
        }

        protected static bool HasAccessToRow(RowWrapper row, string CurrentUserName, string[] UserRoles)
        {
            // Each passing test adds one; hasAccess is overwritten by every test, so the result
            // rests only on whether the count is nonzero.
            int requestCount = 0;

            bool hasAccess = false;

            hasAccess = TestUserPresence(row.UsersList, CurrentUserName);
            if (hasAccess)
                requestCount++;

            // Verifico con la sola username, togliendo dominio e dumografico 
            string lcCurrentUserName = CurrentUserName;
            int i;
            i = lcCurrentUserName.IndexOf('\\');
            if (i != -1)
                lcCurrentUserName = lcCurrentUserName.Substring(i + 1);
            i = lcCurrentUserName.IndexOf('/');
            if (i != -1)
                lcCurrentUserName = lcCurrentUserName.Substring(i + 1);
            if (lcCurrentUserName != CurrentUserName)
            {
                hasAccess = TestUserPresence(row.UsersList, lcCurrentUserName);
                if (hasAccess)
                    requestCount++;
            }

            // With null UserRoles the role test is skipped, since TestRolePresence would loop over
            // null.
            if (UserRoles != null)
            {
                hasAccess = TestRolePresence(row.RolesList, UserRoles);
                if (hasAccess)
                    requestCount++;
            }

            return (requestCount != 0);
        }

        /* Quelli giù sono per Modules/UserActivities/Default.aspx */
        public static Data.WorkflowsListRow GetWorkflow(int id)
        {
            using (WorkflowsListTableAdapter adapter = new WorkflowsListTableAdapter())
            {
                // Rows[0] throws if no workflow has that id.
                return (Data.WorkflowsListRow)adapter.GetDataByID(id).Rows[0];
            }
        }

        public static Data.UserActivitiesDataTable GetUserActivities(string CurrentUserName, string[] UserRoles)
        {
            Data.UserActivitiesDataTable tbl = null;
            using (UserActivitiesTableAdapter adapter = new UserActivitiesTableAdapter())
            {
                // Only activities not yet completed are fetched; the filtering below matches
                // GetListOfWorkflows.
                tbl = adapter.GetDataNotCompleted();
            }

            // Le righe che non posso, le elimino.
            for (int i = tbl.Rows.Count - 1; i >= 0; i--)
            {
                Data.UserActivitiesRow row = (Data.UserActivitiesRow)tbl.Rows[i];
                if (!HasAccessToRow(new RowWrapper(row), CurrentUserName, UserRoles))
                    tbl.Rows.RemoveAt(i);
            }

            return tbl;
        }

        public static Data.UserActivitiesRow GetUserActivity(string activityGuid)
        {
            using (UserActivitiesTableAdapter adapter = new UserActivitiesTableAdapter())
            {
                return (Data.UserActivitiesRow)adapter.GetDataByActivityGuid(activityGuid).Rows[0];
            }
        }


        protected class RowWrapper
        {
            public string UsersList = null;
            public string RolesList = null;

            public RowWrapper(Data.WorkflowsListRow row)
            {
                // Typed rows throw when a null column is read, so each is checked first and DBNull
                // maps to null, which the presence tests treat as no match.
                UsersList = row.IsUsersListNull() ? null : row.UsersList;
                RolesList = row.IsRolesListNull() ? null : row.RolesList;
            }

            public RowWrapper(Data.UserActivitiesRow row)
            {
                UsersList = row.IsUsersListNull() ? null : row.UsersList;
                RolesList = row.IsRolesListNull() ? null : row.RolesList;
            }
        }

    }
}
