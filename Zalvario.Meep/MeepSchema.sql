-- Meep tables of a GP company database.

Create Table MEEP_Company_SETP
( MEEP_ConfigurationId int not null Primary Key Clustered
, MEEP_OutPathPaymentFile varchar(255) not null default ''
, MEEP_InPathProcessedFiles varchar(255) not null default ''
, MEEP_FunctionalCurrency char(3) not null default ''
)

Create Table MEEP_PaymentFile
( MEEP_PmtFileRcdId int identity(1,1) not null Primary Key Clustered
, BACHNUMB char(15) not null default ''
, CHEKBKID char(15) not null default ''
, MEEP_FileStatus smallint not null default 1
, MEEP_StatusMessage varchar(255) not null default ''
, MEEP_PaymentFileName varchar(255) not null default ''
, MEEP_PaymentFilePath varchar(255) not null default ''
, MEEP_ResponseFileName varchar(255) not null default ''
, MEEP_ResponseFilePath varchar(255) not null default ''
, MEEP_RemoteBatchIdString varchar(100) not null default ''
, MEEP_RemoteBatchId int not null default 0
)

Create Table MEEP_Payment
( MEEP_PmtRcdId int identity(1,1) not null Primary Key Clustered
, MEEP_PmtFileRcdId int not null
, DOCTYPE smallint not null default 6
, VCHRNMBR char(21) not null default ''
, VENDORID char(15) not null default ''
, ADRSCODE char(15) not null default ''
, DOCNUMBR char(21) not null default ''
, MEEP_PaymentDate datetime not null default '1900-01-01'
, MEEP_PaymentAmount numeric(19,5) not null default 0
, MEEP_PaymentMethod smallint not null default 0
, MEEP_FundingType smallint not null default 0
, MEEP_TransactionId int not null default 0
, MEEP_TransactionIdString varchar(100) not null default ''
, MEEP_VcardModel smallint not null default 0
, MEEP_VcardStatus smallint not null default 0
, MEEP_VcardAmountUsed numeric(19,5) not null default 0
, MEEP_VcardAmountPaid numeric(19,5) not null default 0
, MEEP_VcardWriteOff numeric(19,5) not null default 0
, MEEP_VcardExpDate datetime not null default '1900-01-01'
, MEEP_VcardRemoteStatus smallint not null default 0
, MEEP_Message varchar(255) not null default ''
)

Create Table MEEP_PaymentDetail
( MEEP_PmtDtlRcdId int identity(1,1) not null Primary Key Clustered
, MEEP_PmtRcdId int not null
, APFVCHNM char(21) not null default ''
, APTVCHNM char(21) not null default ''
, APTODCTY smallint not null default 0
, DOCNUMBR char(21) not null default ''
, DOCDATE datetime not null default '1900-01-01'
, DocDueDate datetime not null default '1900-01-01'
, Outstanding_Amount numeric(19,5) not null default 0
, DiscTknTot numeric(19,5) not null default 0
, NegTot numeric(19,5) not null default 0
, NetCkAmt numeric(19,5) not null default 0
, TRXDSCRN char(31) not null default ''
, Selected_To_Print smallint not null default 1
)

Create Table MEEP_BulkPayment
( MEEP_BulkPmtRcdId int identity(1,1) not null Primary Key Clustered
, MEEP_PmtFileRcdId int not null
, CHEKBKID char(15) not null
, MEEP_PaymentDate datetime not null
, MEEP_PaymentAmount numeric(19,5) not null
, MEEP_PaymentCount int not null
)

Create Table MEEP_ConfigCheckbook_SETP
( CHEKBKID char(15) not null Primary Key Clustered
, MEEP_RemoteId varchar(100) not null default ''
, MEEP_Bank_Account_Id int not null default 0
, MEEP_VcardAccountType smallint not null default 0
, MEEP_VcardCreditLimit numeric(19,5) not null default 0
)

Create Table MEEP_RemoteBankAcc_MSTR
( MEEP_Bank_Account_Id int not null Primary Key Clustered
, MEEP_Bank_Account_Name varchar(100) not null default ''
, MEEP_Bank_Name varchar(100) not null default ''
, MEEP_VcardAccountType smallint not null default 0
, MEEP_VcardCreditLimit numeric(19,5) not null default 0
)

Create Table MEEP_VendorEnrollment
( MEEP_ConfigurationId int not null
, VENDORID char(15) not null
, MEEP_EnrollmentStatus smallint not null default 0
, MEEP_StatusDate datetime not null default '1900-01-01'
, MEEP_VendorVcardLimit numeric(19,5) not null default 0
, MEEP_Suspended smallint not null default 0
, Primary Key Clustered (MEEP_ConfigurationId, VENDORID)
)

Create Table MEEP_VendorAddrCurr
( VENDORID char(15) not null
, ADRSCODE char(15) not null
, CURNCYID char(15) not null default ''
, Primary Key Clustered (VENDORID, ADRSCODE)
)

Create Table MEEP_DiagnosticLog
( MEEP_LogRcdId int identity(1,1) not null Primary Key Clustered
, MEEP_CreatedDate datetime not null
, MEEP_CreatedUser varchar(100) not null default ''
, MEEP_EntryType varchar(20) not null default ''
, MEEP_Verbosity varchar(20) not null default ''
, MEEP_IncidentOrigin varchar(255) not null default ''
, MEEP_IncidentCode int not null default 0
, MEEP_IncidentText nvarchar(max) not null default ''
, MEEP_XmlData nvarchar(max) not null default ''
)
