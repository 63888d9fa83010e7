-- The engine's own tables, read and written through the data source named "Dralenex" (MariaDB/MySQL; the engine's
-- [Dralenex].[...] names need "Sql Server Mode=true" in its connection string). Lay them into the database Dralenex:
--   mysql -u root Dralenex < Dralenex.Application/Dralenex.sql

-- Users and their passwords (AccessControl2.cs): the user's XML, one row for each password set.
CREATE TABLE IF NOT EXISTS Users (Id varchar(50) PRIMARY KEY, Data text);
CREATE TABLE IF NOT EXISTS Passwords (UserId varchar(50), Password varchar(100), Salt varchar(50), Algorithm varchar(20), SetOn datetime, SetBy varchar(50));

-- Authentication tickets shared by every process of a site: the ticket id (24 characters, case matters) comes first.
CREATE TABLE IF NOT EXISTS AuthenticationTickets (Id varchar(24) CHARACTER SET ascii COLLATE ascii_bin PRIMARY KEY, UserId varchar(50), UserData text,
	AuthenticationMethod varchar(20), IPAddress varchar(50), CreatedOn datetime, RenewedOn datetime, DeletedOn datetime);

-- Logged tasks (TaskProperties.cs, Task/StepProperties.cs): a task, its instances and their steps.
CREATE TABLE IF NOT EXISTS Tasks (TaskId varchar(255) PRIMARY KEY, TaskName varchar(100));
CREATE TABLE IF NOT EXISTS TaskInstances (TaskId varchar(255), TaskInstanceId int, TaskDescription varchar(200), UserID varchar(100),
	UpdatedAt datetime(3), StartedAt datetime(3), EndedAt datetime(3), State varchar(20), StepCount int, CompletedStepCount int, ErrorCount int,
	Cancel char(1), CurrentStepNumber int, CurrentStepName varchar(100), CurrentStepDescription varchar(200), PRIMARY KEY (TaskId, TaskInstanceId));
CREATE TABLE IF NOT EXISTS TaskInstanceSteps (TaskId varchar(255), TaskInstanceId int, StepNumber int, StepName varchar(100), StepDescription varchar(200),
	StepUrl varchar(255), StartedAt datetime(3), EndedAt datetime(3), ErrorMessage text);
