-- Registers this program's import plug-ins with the ERP's import framework: t..Import_Handler.ID is the Import_HandlerRef
-- of the t..Import_Data rows (ImportHandlersEnum in Fennotor.Sync.MWW.Global), ClassName the plug-in class that imports them.
DELETE FROM t..Import_Handler WHERE ID BETWEEN 2001 AND 2009;
INSERT INTO t..Import_Handler (ID, Name, ClassName) VALUES
(2001, 'ImportOrderProduct', 'Fennotor.Import.MWW.ImportOrderProductHandler, FennotorImportMWW'),
(2002, 'ImportOrder', 'Fennotor.Import.MWW.ImportOrderHandler, FennotorImportMWW'),
(2003, 'ImportOrderContract', 'Fennotor.Import.MWW.ImportOrderContractHandler, FennotorImportMWW'),
(2004, 'ImportCustomer', 'Fennotor.Import.MWW.ImportCustomerHandler, FennotorImportMWW'),
(2005, 'ImportTagAsDimension', 'Fennotor.Import.MWW.ImportDimensionHandler, FennotorImportMWW'),
(2006, 'ImportCostCenterGroupAsDimension', 'Fennotor.Import.MWW.ImportCostCenterGroupAsDimensionHandler, FennotorImportMWW'),
(2007, 'ImportCostCenterAsDimension', 'Fennotor.Import.MWW.ImportCostCenterAsDimensionHandler, FennotorImportMWW'),
(2008, 'ImportProductRegistration', 'Fennotor.Import.MWW.ImportOrderProductRegistrationHandler, FennotorImportMWW'),
(2009, 'ImportOrderNote', 'Fennotor.Import.MWW.ImportOrderNoteHandler, FennotorImportMWW');
