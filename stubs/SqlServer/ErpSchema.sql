-- The ERP's tables (stand-in schema): the columns the integration reads and writes, per database
-- (c = uni_N company, t = unit_N integration, y = uni_N_Y year, ty = unit_N_Y, utool, uniadmin).
CREATE TABLE t..MSSettings (SKey NVARCHAR(100) NOT NULL PRIMARY KEY, SValue NVARCHAR(MAX) NULL, Enabled BIT NULL, TimeStamp DATETIME NULL, Description NVARCHAR(255) NULL)
