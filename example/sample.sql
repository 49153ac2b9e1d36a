-- The example's database, served by the SQL Server replacement (stubs/SqlServer) as "orgchart": the teams the start
-- part offers, each starting the chart at its head (a person key of the Employees list).
create table Teams (Team text primary key, Head text);
insert into Teams values ('Whole company', 'example\greta');
insert into Teams values ('Engineering', 'example\ken');
insert into Teams values ('Development', 'example\barbara');
insert into Teams values ('Sales', 'example\margaret');
