-- Schema of the Windows Workflow Foundation stand-in's persistence service.
create table InstanceState (InstanceId uuid primary key, State bytea not null);
