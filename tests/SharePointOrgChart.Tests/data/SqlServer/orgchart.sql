-- Test data for the database source: the replacement SQL Server makes orgchart.db from this file.
create table People (Person text primary key, Person_Name text, Manager text, Job_Title text, Email text);
insert into People values ('E1', 'Ann Boss', null, 'Chief Executive', 'ann@example.com');
insert into People values ('E2', 'Bob Smith', 'E1', 'Chief Technician', null);
insert into People values ('E3', 'Di O''Neil', 'E1', 'Contractor', 'di@example.com');
insert into People values ('E4', 'Ed Low', 'E2', 'Engineer', null);
