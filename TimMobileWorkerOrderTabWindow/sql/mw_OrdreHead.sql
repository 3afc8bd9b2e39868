-- The order tab's settings per ERP order: whether and how the order goes to MW, and the values that override the order's own.
IF OBJECT_ID(N't..mw_OrdreHead') IS NULL
CREATE TABLE t..mw_OrdreHead (
    OrdreNr INT NOT NULL PRIMARY KEY,
    Export BIT NULL,
    Exported SMALLINT NULL,
    ExportOrderLines BIT NULL,
    SyncDate DATETIME NULL,
    SupervisorId INT NULL,
    Name NVARCHAR(255) NULL,
    Description NVARCHAR(MAX) NULL,
    DeliveryDate DATETIME NULL,
    Location NVARCHAR(255) NULL,
    IsNameSet BIT NULL,
    IsDescriptionSet BIT NULL,
    IsDeliveryDateSet BIT NULL,
    IsLocationSet BIT NULL,
    HourBudget DECIMAL(18,2) NULL,
    NotificationThreshold DECIMAL(18,2) NULL
)
