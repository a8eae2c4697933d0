-- Stand-in for the Dynamics GP tables of a company database that the connectors and the Meep
-- core read: just the columns that their SQL names.

Create Table PM00200
( VENDORID char(15) not null Primary Key Clustered
, VENDNAME char(65) not null default ''
, VNDCHKNM char(65) not null default ''
, ACNMVNDR char(21) not null default ''
, VADCD1099 char(15) not null default ''
, VADDCDPR char(15) not null default ''
, VENDSTTS smallint not null default 1
, CURNCYID char(15) not null default ''
)

Create Table PM00300
( VENDORID char(15) not null
, ADRSCODE char(15) not null
, PHNUMBR1 char(21) not null default ''
, ADDRESS1 char(61) not null default ''
, ADDRESS2 char(61) not null default ''
, ADDRESS3 char(61) not null default ''
, CITY char(35) not null default ''
, STATE char(29) not null default ''
, ZIPCODE char(11) not null default ''
, CCode char(7) not null default ''
, Primary Key Clustered (VENDORID, ADRSCODE)
)

Create Table CM00100
( CHEKBKID char(15) not null Primary Key Clustered
, CMPANYID smallint not null default 1
, LOCATNID char(15) not null default ''
, BANKID char(15) not null default ''
, CURNCYID char(15) not null default ''
)

Create Table CM00101
( CHEKBKID char(15) not null Primary Key Clustered
, EFTBankAcct char(35) not null default ''
, EFTTransitRoutingNo char(11) not null default ''
)

Create Table SY00600
( CMPANYID smallint not null
, LOCATNID char(15) not null
, LOCATNNM char(31) not null default ''
, ADRCNTCT char(61) not null default ''
, ADDRESS1 char(61) not null default ''
, ADDRESS2 char(61) not null default ''
, ADDRESS3 char(61) not null default ''
, CITY char(35) not null default ''
, STATE char(29) not null default ''
, ZIPCODE char(11) not null default ''
, Primary Key Clustered (CMPANYID, LOCATNID)
)

Create Table SY04100
( BANKID char(15) not null Primary Key Clustered
, BANKNAME char(31) not null default ''
)

Create Table PM20000
( VCHRNMBR char(21) not null
, DOCTYPE smallint not null
, PORDNMBR char(21) not null default ''
, Primary Key Clustered (VCHRNMBR, DOCTYPE)
)
