-- Reporting row per order sent to or received from MW: the MW id, the ERP order, its MW work status and responsible employee.
IF OBJECT_ID(N't..Reporting_MW_Order') IS NULL
CREATE TABLE t..Reporting_MW_Order (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MobileWorkerId INT NULL,
    UniOrderNo INT NULL,
    Status INT NULL,
    ResponsibleEmpNo INT NULL
)
