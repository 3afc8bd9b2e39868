-- The integration's registry: which ERP row (IDRef, IDRef2 per TypeRef) is which MW item (MWId), and when it last went up or down.
IF OBJECT_ID(N't..MobileWorkerRegistryHistory') IS NULL
CREATE TABLE t..MobileWorkerRegistryHistory (
    ID INT NOT NULL PRIMARY KEY,
    IDRef NVARCHAR(50) NOT NULL,
    IDRef2 NVARCHAR(50) NULL,
    TypeRef INT NOT NULL,
    Status INT NULL,
    StatusDescription NVARCHAR(MAX) NULL,
    LastEdit DATETIME NULL,
    DownloadedAt DATETIME NULL,
    UploadedAt DATETIME NULL,
    MWId INT NULL,
    Deleted BIT NULL
)
