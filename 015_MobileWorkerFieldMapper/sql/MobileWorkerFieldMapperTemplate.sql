-- The field mapper's templates (one per MW API URL) and each template's mapping (XML).
IF OBJECT_ID(N't..MobileWorkerFieldMapperTemplate') IS NULL
CREATE TABLE t..MobileWorkerFieldMapperTemplate (
    MobileWorkerFieldMapperTemplateId INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Name NVARCHAR(100) NULL,
    ApiUrl NVARCHAR(255) NULL,
    IsActive BIT NULL
)

IF OBJECT_ID(N't..MobileWorkerFieldMapperTemplateDetails') IS NULL
CREATE TABLE t..MobileWorkerFieldMapperTemplateDetails (
    MobileWorkerFieldMapperTemplateId INT NOT NULL PRIMARY KEY,
    Template NVARCHAR(MAX) NULL
)
