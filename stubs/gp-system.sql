-- Stand-in for the Dynamics GP tables of the system database (DYNAMICS) that the connectors
-- read: just the columns that their SQL names.

Create Table SY01500
( INTERID char(5) not null Primary Key Clustered
, CMPNYNAM char(65) not null default ''
)

Create Table MC40200
( CURNCYID char(15) not null Primary Key Clustered
, ISOCURRC char(3) not null default ''
)
