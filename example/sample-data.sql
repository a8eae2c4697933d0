-- Sample data for the example: the system database DYNAMICS and the company TWO.

use DYNAMICS

insert into SY01500 (INTERID, CMPNYNAM) values ('TWO', 'Fabrikam, Inc.')
insert into MC40200 (CURNCYID, ISOCURRC) values ('Z-US$', 'USD'), ('Z-C$', 'CAD')

use TWO

insert into MEEP_Company_SETP (MEEP_ConfigurationId, MEEP_OutPathPaymentFile, MEEP_InPathProcessedFiles, MEEP_FunctionalCurrency)
values (1, 'files/payments', 'files/responses', 'USD')

insert into SY00600 (CMPANYID, LOCATNID, LOCATNNM, ADRCNTCT, ADDRESS1, CITY, STATE, ZIPCODE)
values (1, 'HQ', 'Fabrikam, Inc.', 'Accounts Payable', '4277 West Oak Parkway', 'Chicago', 'IL', '60601')

insert into SY04100 (BANKID, BANKNAME) values ('FIRSTBANK', 'First Bank of Chicago')

-- NVP-OPER and NVP-EAST pay through Corpay one by one, NVP-BULK in bulk; AVID-OPER pays through
-- AvidXchange. NVP-EAST uses the remote id EAST.
insert into CM00100 (CHEKBKID, CMPANYID, LOCATNID, BANKID, CURNCYID)
values ('NVP-OPER', 1, 'HQ', 'FIRSTBANK', 'Z-US$'), ('NVP-BULK', 1, 'HQ', 'FIRSTBANK', 'Z-US$')
     , ('NVP-EAST', 1, 'HQ', 'FIRSTBANK', 'Z-US$'), ('AVID-OPER', 1, 'HQ', 'FIRSTBANK', 'Z-US$')
insert into CM00101 (CHEKBKID, EFTBankAcct, EFTTransitRoutingNo) values ('AVID-OPER', '000123456789', '071000013')
insert into MEEP_ConfigCheckbook_SETP (CHEKBKID, MEEP_RemoteId, MEEP_Bank_Account_Id)
values ('NVP-OPER', '', -1), ('NVP-BULK', '', -2), ('NVP-EAST', 'EAST', -1), ('AVID-OPER', '', -1)

-- HOOLI has no primary address; OLDCO is inactive.
insert into PM00200 (VENDORID, VENDNAME, VNDCHKNM, ACNMVNDR, VADCD1099, VADDCDPR, VENDSTTS, CURNCYID)
values ('ACME', 'Acme Supplies', 'Acme Supplies LLC', 'FAB-001', '', 'PRIMARY', 1, 'Z-US$')
     , ('GLOBEX', 'Globex Corporation', 'Globex Corporation', 'FAB-002', 'MISC', 'PRIMARY', 1, 'Z-US$')
     , ('INITECH', 'Initech', 'Initech Inc.', '', '', 'PRIMARY', 1, 'Z-US$')
     , ('HOOLI', 'Hooli', 'Hooli Inc.', '', '', 'PRIMARY', 1, 'Z-US$')
     , ('OLDCO', 'Old Company', 'Old Company', '', '', 'PRIMARY', 2, 'Z-US$')
insert into PM00300 (VENDORID, ADRSCODE, PHNUMBR1, ADDRESS1, CITY, STATE, ZIPCODE, CCode)
values ('ACME', 'PRIMARY', '3125550100', '100 Main Street', 'Springfield', 'IL', '62701', 'US')
     , ('ACME', 'REMIT', '3125550100', 'PO Box 100', 'Springfield', 'IL', '62702', 'US')
     , ('GLOBEX', 'PRIMARY', '2125550199', '1 Globex Plaza', 'New York', 'NY', '10001', 'US')
     , ('GLOBEX', 'REMIT', '2125550199', 'PO Box 2000', 'New York', 'NY', '10002', 'US')
     , ('INITECH', 'PRIMARY', '5125550142', '4120 Freidrich Lane', 'Austin', 'TX', '78744', 'US')
     , ('INITECH', 'REMIT', '5125550142', '4120 Freidrich Lane', 'Austin', 'TX', '78744', 'US')
     , ('HOOLI', 'REMIT', '6505550111', '1 Hacker Way', 'Palo Alto', 'CA', '94301', 'US')
     , ('OLDCO', 'PRIMARY', '', '9 Old Road', 'Dayton', 'OH', '45402', 'US')
insert into PM20000 (VCHRNMBR, DOCTYPE, PORDNMBR) values ('00000000000000101', 1, 'PO-7001'), ('00000000000000102', 1, '')

-- File 1: Corpay; file 2: AvidXchange; file 3: Corpay, bulk funded; file 4: Corpay, a vendor
-- without a primary address; file 5: Corpay through the remote id EAST.
insert into MEEP_PaymentFile (BACHNUMB, CHEKBKID, MEEP_FileStatus)
values ('NVP DEC', 'NVP-OPER', 1), ('AVID DEC', 'AVID-OPER', 9), ('NVP BULK', 'NVP-BULK', 1), ('NVP HOOLI', 'NVP-OPER', 1), ('NVP EAST', 'NVP-EAST', 1)

insert into MEEP_Payment (MEEP_PmtFileRcdId, DOCTYPE, VCHRNMBR, VENDORID, ADRSCODE, DOCNUMBR, MEEP_PaymentDate, MEEP_PaymentAmount)
values (1, 6, 'PMT000001', 'ACME', 'REMIT', '10001', '2026-12-15', 1250.00)
     , (1, 6, 'PMT000002', 'GLOBEX', 'REMIT', '10002', '2026-12-15', 310.25)
     , (1, 6, 'PMT000003', 'INITECH', 'REMIT', '10003', '2026-12-15', 75.00)
     , (2, 6, 'PMT000004', 'ACME', 'REMIT', '20001', '2026-12-16', 480.00)
     , (2, 6, 'PMT000005', 'GLOBEX', 'REMIT', '20002', '2026-12-16', 99.90)
     , (3, 6, 'PMT000006', 'INITECH', 'REMIT', '30001', '2026-12-17', 600.00)
     , (3, 6, 'PMT000007', 'GLOBEX', 'REMIT', '30002', '2026-12-17', 150.00)
     , (4, 6, 'PMT000008', 'HOOLI', 'REMIT', '40001', '2026-12-18', 42.00)
     , (5, 6, 'PMT000009', 'ACME', 'REMIT', '50001', '2026-12-19', 10.00)

-- Payment 3 (INITECH) has no applied document: the connector's procedure gives it one.
insert into MEEP_PaymentDetail (MEEP_PmtRcdId, APFVCHNM, APTVCHNM, APTODCTY, DOCNUMBR, DOCDATE, DocDueDate, Outstanding_Amount, DiscTknTot, NegTot, NetCkAmt, TRXDSCRN)
values (1, 'PMT000001', '00000000000000101', 1, 'ACME-INV-1', '2026-11-01', '2026-12-01', 1000.00, 0, 1000.00, 1000.00, 'Office supplies')
     , (1, 'PMT000001', '00000000000000102', 1, 'ACME-INV-2', '2026-11-05', '2026-12-05', 255.00, 5.00, 255.00, 250.00, 'Paper')
     , (2, 'PMT000002', 'GLOBEX-V1', 1, 'GLX-8812', '2026-11-10', '2026-12-10', 310.25, 0, 310.25, 310.25, 'Consulting')
     , (4, 'PMT000004', 'ACME-V4', 1, 'ACME-INV-4', '2026-11-12', '2026-12-12', 480.00, 0, 480.00, 480.00, 'Toner')
     , (5, 'PMT000005', 'GLOBEX-V5', 1, 'GLX-8820', '2026-11-14', '2026-12-14', 99.90, 0, 99.90, 99.90, 'Support')
     , (6, 'PMT000006', 'INITECH-V6', 1, 'INI-300', '2026-11-15', '2026-12-15', 600.00, 0, 600.00, 600.00, 'Licences')
     , (7, 'PMT000007', 'GLOBEX-V7', 1, 'GLX-8830', '2026-11-16', '2026-12-16', 150.00, 0, 150.00, 150.00, 'Support')
     , (8, 'PMT000008', 'HOOLI-V8', 1, 'HOO-1', '2026-11-17', '2026-12-17', 42.00, 0, 42.00, 42.00, 'Search ads')
     , (9, 'PMT000009', 'ACME-V9', 1, 'ACME-INV-9', '2026-11-18', '2026-12-18', 10.00, 0, 10.00, 10.00, 'Pens')
