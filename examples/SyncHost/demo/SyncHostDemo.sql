-- Demo data for the sync host example, added once to an empty ERP folder: the sync setting (type 200) whose MW API address
-- https://mw.demo is the MW stand-in's store (the folder MWAPI_STORE names), the MW company keys, client 1's open year 2024 and one customer.
IF NOT EXISTS (SELECT 1 FROM t..SyncSettings WHERE SyncTypeRef = 200)
BEGIN
    INSERT INTO t..SyncSettings (SyncTypeRef, ConnectionInfo, Enabled) VALUES (200, '<ConnectionInfo><CompanyMwwGUID>https://mw.demo</CompanyMwwGUID><ApiKey>demo-key</ApiKey><EnableDownloadCustomerNewAndUpdatesFromMW>true</EnableDownloadCustomerNewAndUpdatesFromMW></ConnectionInfo>', 1)
    INSERT INTO t..MSSettings (SKey, SValue, Enabled) VALUES ('MobileWorker_CompanyNumber', '77', 1)
    INSERT INTO t..MSSettings (SKey, SValue, Enabled) VALUES ('MobileWorker_CompanyGUID', 'guid-77', 1)
    INSERT INTO uniadmin..adm_Client (number, year) VALUES (1, 2024)
    INSERT INTO ty..System (IsYearEnded, HasImportedData) VALUES (0, 1)
    INSERT INTO c..c_Name (Name) VALUES ('Kunde AS')
    INSERT INTO c..DEBITOR (Kontonr, NameId, Ikke_Aktiv) VALUES (1001, SCOPE_IDENTITY(), 0)
END
