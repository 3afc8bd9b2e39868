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

-- The ERP-side fields each template can set (read by UniFieldsBuilder), and the Order template
-- (MobileWorkerFieldMapperTemplateEnum.Order = 1) with its fields.
IF OBJECT_ID(N't..MobileWorkerFieldMapperTemplateFields') IS NULL
CREATE TABLE t..MobileWorkerFieldMapperTemplateFields (
    MobileWorkerFieldMapperTemplateId INT NOT NULL,
    Label NVARCHAR(100) NOT NULL,
    Name NVARCHAR(100) NOT NULL,
    FieldType INT NOT NULL,
    CastType INT NOT NULL,
    PRIMARY KEY (MobileWorkerFieldMapperTemplateId, Name)
)

-- The MW product registration fields onto the properties of the order line that the import writes.
-- FieldType (as the MW field types): 0 Number, 1 Text, 5 Date; CastType: 0 String, 2 Date, 5 Float, 6 Int.
IF NOT EXISTS (SELECT * FROM t..MobileWorkerFieldMapperTemplate)
INSERT INTO t..MobileWorkerFieldMapperTemplate (Name, ApiUrl, IsActive) VALUES ('Order', 'ProductRegistrationFields', 1)

IF NOT EXISTS (SELECT * FROM t..MobileWorkerFieldMapperTemplateFields)
INSERT INTO t..MobileWorkerFieldMapperTemplateFields (MobileWorkerFieldMapperTemplateId, Label, Name, FieldType, CastType)
VALUES (1, 'Delivery date', 'leveringsdato', 5, 2),
(1, 'Discount', 'rabatt', 0, 6),
(1, 'Unit', 'enhet', 1, 0),
(1, 'Dimension X', 'dimension_x', 0, 5),
(1, 'Dimension Y', 'dimension_y', 0, 5),
(1, 'Dimension Z', 'dimension_z', 0, 5)
