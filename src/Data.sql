-- PostgreSQL schema of the typed DataSet Data; quoted names keep the column names it reads.
create table "WorkflowsList" ("ID" serial primary key, "AssemblyName" text not null, "TypeName" text not null, "UsersList" text, "RolesList" text);
create table "UserActivities" ("ActivityGuid" text primary key, "WorkflowGuid" text not null, "Description" text, "ActivityData" text, "RolesList" text, "UsersList" text,
  "PageUrl" text, "ReturnPageUrl" text, "Completed" boolean not null default false, "ActivityType" text);
insert into "WorkflowsList" ("AssemblyName", "TypeName", "RolesList") values ('Workflows', 'Workflows.WorkflowExample', 'Administrators');
