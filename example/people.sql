create table people (name varchar(40), age int);
