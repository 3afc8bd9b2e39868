/*
 * Each test sets up integration settings, ERP rows and what MW holds for an entity (Store), then
 * starts the host and runs handlers by number. Most flows come in pairs: the first handler reads
 * MW into t..Import_Data, and the second imports those rows into the ERP and writes keys and ext
 * ids back to MW. Checks read ERP tables, the MW rows (StoreRows) and the registry that links ERP
 * keys to MW ids (MwId). Order lines find their MW data through an environment variable, which
 * Dispose clears.
 */
using System;
using System.Linq;
using Fennotor.Import.Data;
using Fennotor.Sync;
using Fennotor.Sync.MWW;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Enum;
using Fennotor.Sync.MWW.Global.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>The handlers that bring order lines, projects, dimensions and order notes between MW and the ERP, run as the host runs them.</summary>
    [Collection("MWAPI_PRODUCTION")] // the order lines' MW client finds its store by that process-wide variable: one class at a time
    public class DownloadSyncTests : SyncHostTestBase, IDisposable
    {
        /// <summary>
        /// A fixed modify date is spliced into each MW record, so every record carries a change
        /// date and runs stay repeatable.
        /// </summary>
        private const string Modified = "\"modifyDate\":\"2025-03-01T10:00:00+00:00\"";

        [Fact]
        public void OrderLinesRegisteredInMwAreImportedOntoTheirErpOrder()
        {
            var manager = OrderLineHost(OrderProductMobileWorkerSourceEnum.ProductRegistrationV2);
            // Both registrations belong to order ext id "77:5001". Product "77:V1" exists in the
            // ERP (OrderLineHost inserts V1), but "77:V9" does not.
            Store("ProductRegistration", "[{\"productRegistrationId\":1,\"orderId\":30,\"orderExtId\":\"77:5001\",\"productTypeId\":40,\"productTypeExtId\":\"77:V1\",\"description\":\"kobber\",\"quantity\":2.5,\"unit\":\"m\",\"isExported\":false,\"isSynchronized\":false,\"auditModifyDate\":\"2025-03-01T10:00:00+00:00\"}," +
                "{\"productRegistrationId\":2,\"orderId\":30,\"orderExtId\":\"77:5001\",\"productTypeId\":41,\"productTypeExtId\":\"77:V9\",\"quantity\":1,\"isExported\":false,\"isSynchronized\":false,\"auditModifyDate\":\"2025-03-01T10:00:00+00:00\"}]");

            // The download is OK and marks both registrations synchronized, including the one
            // whose product is unknown.
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(113).Status);
            Assert.All(StoreRows("ProductRegistration"), r => Assert.True((bool)r["isSynchronized"]));
            manager.RunSyncHandler(115);

            // Single: only registration 1 becomes an order line.
            var line = _erp.ExecuteDataTable("SELECT TrackingID, Ordrenr, Varenr, Varetekst, Antall, enhet FROM c..VARELNORDRE").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal((5001, "V1", "kobber", 2.5m, "m"), (Convert.ToInt32(line["Ordrenr"]), (string)line["Varenr"], (string)line["Varetekst"], Convert.ToDecimal(line["Antall"]), (string)line["enhet"]));
            Assert.Equal(1, MwId(RegistryHistoryTypes.OrderProduct, line["TrackingID"]));
            var exported = StoreRows("ProductRegistration").Single(r => (int)r["productRegistrationId"] == 1);
            Assert.Equal((true, "77:" + line["TrackingID"]), ((bool)exported["isExported"], (string)exported["productRegistrationExtId"]));
            // Registration 2, with its unknown product, ends with Import_Data status -1 under
            // handler ref 2001.
            Assert.Equal(-1, _erp.GetSQL<int>("SELECT Status FROM t..Import_Data WHERE Import_HandlerRef = 2001 AND ExternalID = '2'"));
        }

        [Fact]
        public void WithProductRegistrationAsSourceTheRowsBufferedFor2008AreImported()
        {
            var manager = OrderLineHost(OrderProductMobileWorkerSourceEnum.ProductRegistration);
            // This row is already synchronized in MW, so the download has nothing new to fetch
            // from it.
            Store("ProductRegistration", "[{\"productRegistrationId\":1,\"orderId\":30,\"productTypeId\":40,\"quantity\":3,\"isExported\":false,\"isSynchronized\":true}]");
            // Buffers a 2008 row directly, as a download with this source would.
            new ImportDataItem { Connection = _erp, Import_SourceRef = manager.ImportSourceRef, ImportAgentRef = 1100, Import_HandlerRef = 2008, ExternalID = "1" }
                .AddToImportData(new Fennotor.Import.MWW.Model.OrderProductModel { ordrenr = 5001, varenr = "V1", antall = 3 });

            // Handler 113 reports Failed with this source, yet handler 115 still imports the row
            // buffered for 2008.
            Assert.Equal(SyncHandlerStatus.Failed, manager.RunSyncHandler(113).Status);
            manager.RunSyncHandler(115);

            // The imported row ends with status 1, compared with -1 for the rejected row in the
            // previous test.
            Assert.Equal(1, _erp.GetSQL<int>("SELECT Status FROM t..Import_Data WHERE Import_HandlerRef = 2008"));
            var trackingId = _erp.GetSQL<int>("SELECT TrackingID FROM c..VARELNORDRE WHERE Ordrenr = 5001 AND Varenr = 'V1' AND Antall = 3");
            // With this source the line is registered as OrderProductRegistration, not
            // OrderProduct as with V2.
            Assert.Equal(1, MwId(RegistryHistoryTypes.OrderProductRegistration, trackingId));
            Assert.Equal("77:" + trackingId, (string)StoreRows("ProductRegistration").Single()["productRegistrationExtId"]);
        }

        [Fact]
        public void MwProjectsBecomeErpProjectsNewOnesNumberedAndChangedOnesRenamed()
        {
            Settings(s => s.EnableDownloadProjectNewAndUpdatesFromMW = true);
            _erp.Execute("INSERT INTO c..OrderContract (ID, Name, MainCustomerNo) VALUES (7001, 'Gammelt navn', 1001)");
            // Project 11 has no key, so it is new. Project 12 carries key 7001 and its ext id, so
            // it updates the existing contract.
            Store("Projects", "[{\"projectId\":11,\"name\":\"Nytt prosjekt\",\"customerId\":900,\"customerExtId\":\"77:1001\"," + Modified + "}," +
                "{\"projectId\":12,\"projectKey\":\"7001\",\"projectExtId\":\"77:7001\",\"name\":\"Nytt navn\",\"customerId\":900,\"customerExtId\":\"77:1001\"," + Modified + "}]");
            var manager = Started();

            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(117).Status);
            manager.RunSyncHandler(119);

            Assert.Equal("Nytt navn", _erp.GetSQL<string>("SELECT Name FROM c..OrderContract WHERE ID = 7001"));
            // The new project is numbered 7002, one past 7001, and its customer 1001 comes from
            // customerExtId "77:1001".
            Assert.Equal(1001, _erp.GetSQL<int>("SELECT MainCustomerNo FROM c..OrderContract WHERE ID = 7002 AND Name = 'Nytt prosjekt'"));
            var created = StoreRows("Projects").Single(p => (int)p["projectId"] == 11);
            Assert.Equal(("7002", "77:7002"), ((string)created["projectKey"], (string)created["projectExtId"]));
            // The registry maps 7001 to MW project 12 and 7002 to MW project 11.
            Assert.Equal<(int?, int?)>((12, 11), (MwId(RegistryHistoryTypes.Project, 7001), MwId(RegistryHistoryTypes.Project, 7002)));
        }

        [Fact]
        public void ProjectsAndOrderLinesThatMwCannotAnswerFailAndKeepTheirLastChange()
        {
            Settings(s => s.EnableDownloadProjectNewAndUpdatesFromMW = true);
            var manager = OrderLineHost(OrderProductMobileWorkerSourceEnum.ProductRegistrationV2);
            Store("Projects", "[{"); // the MW answers with a server error
            Store("ProductRegistration", "[{");
            // This value is passed in as each handler's last change.
            var since = new DateTime(2025, 1, 1);

            // Both handlers fail and return the passed-in last change unchanged, so the next run
            // starts from the same point.
            foreach (var download in new[] { manager.RunSyncHandler(117, since), manager.RunSyncHandler(113, since) })
                Assert.Equal((SyncHandlerStatus.Failed, since), (download.Status, download.LastChange));
        }

        [Fact]
        public void DimensionsGoUpAsCostCenterGroupsAndTheirChildrenAsCostCentersInThem()
        {
            // Only dimensions of type 3 go up as cost centres.
            Settings(s => s.DimensionAsCostCenter = new DimensionAsCostCenterIntegrationSettingModel { DimensionTypeId = 3 });
            // The arguments are ID, number (DimTall), type, name and parent ID. ID 1 (number 10)
            // is a root, and ID 2 (number 11) is its child.
            Dimension(1, 10, 3, "Region Nord", null);
            Dimension(2, 11, 3, "Tromsø", 1);
            var manager = Started();

            // Handler 230 runs after 220, so the group's MW id exists when the cost centre's
            // groupId is set.
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(220).Status);
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(230).Status);

            var group = StoreRows("CostCenterGroups").Single();
            // The ext id is built from DimTall (10), not from the row ID (1).
            Assert.Equal(("Region Nord", "77:10"), ((string)group["name"], (string)group["costCenterGroupExtId"]));
            var costCenter = StoreRows("CostCenters").Single();
            // The key is DimTall as text, and groupId is the MW id of the group uploaded by 220.
            Assert.Equal(("11", "Tromsø", "77:11", (int)group["costCenterGroupId"]), ((string)costCenter["costCenterKey"], (string)costCenter["name"], (string)costCenter["costCenterExtId"], (int)costCenter["groupId"]));
            Assert.Equal((int)group["costCenterGroupId"], MwId(RegistryHistoryTypes.CostCenterGroupAsDimension, 10));
            Assert.Equal((int)costCenter["costCenterId"], MwId(RegistryHistoryTypes.CostCenterAsDimension, 11));
        }

        [Fact]
        public void NewMwCostCenterGroupBecomesADimensionOfTheSettingsType()
        {
            DownloadedCostCenters();
            // Group 5 has no ext id, so the download treats it as new.
            Store("CostCenterGroups", "[{\"costCenterGroupId\":5,\"name\":\"Region Vest\",\"isActive\":true," + Modified + "}]");
            var manager = Started();

            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(180).Status);
            manager.RunSyncHandler(190);

            // The group becomes a root dimension numbered 11, the number after the existing 10 in
            // type 3.
            Assert.Equal("Region Vest", _erp.GetSQL<string>("SELECT Navn FROM y..Dimensjon WHERE DimTall = 11 AND DimType = 3 AND ParentID IS NULL"));
            Assert.Equal(5, MwId(RegistryHistoryTypes.CostCenterGroupAsDimension, 11));
            Assert.Equal("77:11", (string)StoreRows("CostCenterGroups").Single()["costCenterGroupExtId"]);
        }

        [Fact]
        public void NewMwCostCenterBecomesADimensionUnderItsGroupAndOneInAnUnknownGroupWaits()
        {
            DownloadedCostCenters();
            // Cost centre 8 names group "77:10", which is dimension ID 1. Cost centre 9 names
            // group 99, which has no ext id and no known mapping.
            Store("CostCenters", "[{\"costCenterId\":8,\"costCenterKey\":\"B1\",\"name\":\"Bergen\",\"groupId\":5,\"groupExtId\":\"77:10\",\"isActive\":true," + Modified + "}," +
                "{\"costCenterId\":9,\"costCenterKey\":\"X1\",\"name\":\"Uten gruppe\",\"groupId\":99,\"isActive\":true," + Modified + "}]");
            var manager = Started();

            var download = manager.RunSyncHandler(200);
            manager.RunSyncHandler(210);

            // Record 9 is marked Failed and gets no Import_Data row, so nothing of it reaches the
            // import.
            Assert.Equal(SyncHandlerStatus.Failed, download.RecordResults.Single(r => Convert.ToInt32(r.PK) == 9).Status);
            Assert.Equal(0, _erp.GetSQL<int>("SELECT COUNT(*) FROM t..Import_Data WHERE ExternalID = '9'"));
            // The path lists the parent's ID 1 and then the new row's own ID 2, and the new number
            // 11 follows 10 in type 3.
            Assert.Equal(@"\1\2\", _erp.GetSQL<string>("SELECT Path FROM y..Dimensjon WHERE DimTall = 11 AND DimType = 3 AND ParentID = 1 AND Navn = 'Bergen'"));
            Assert.Equal(8, MwId(RegistryHistoryTypes.CostCenterAsDimension, 11));
            var costCenter = StoreRows("CostCenters").Single(c => (int)c["costCenterId"] == 8);
            // The MW key "B1" is rewritten to the ERP number "11".
            Assert.Equal(("11", "77:11"), ((string)costCenter["costCenterKey"], (string)costCenter["costCenterExtId"]));
        }

        [Fact]
        public void DimensionsGoUpAsDepartmentsUnderTheirParent()
        {
            Settings(s => s.DimensionAsDepartament = new DimensionAsDepartamentIntegrationSettingModel { DimensionTypeId = 4 });
            Dimension(4, 40, 4, "Drift", null);
            Dimension(5, 41, 4, "Service", 4);
            var manager = Started();

            // A single run of 240 uploads both dimensions. The child's parentDepartmentId equals
            // the parent's MW id from that same run.
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(240).Status);

            var departments = StoreRows("Departments");
            var parent = departments.Single(d => (string)d["departmentKey"] == "40");
            var child = departments.Single(d => (string)d["departmentKey"] == "41");
            Assert.Equal(("Drift", "77:40", null), ((string)parent["name"], (string)parent["departmentExtId"], (int?)parent["parentDepartmentId"]));
            Assert.Equal(("Service", "77:41", (int?)parent["departmentId"]), ((string)child["name"], (string)child["departmentExtId"], (int?)child["parentDepartmentId"]));
            Assert.Equal(((int?)parent["departmentId"], (int?)child["departmentId"]), (MwId(RegistryHistoryTypes.DepartamentAsDimension, 40), MwId(RegistryHistoryTypes.DepartamentAsDimension, 41)));
        }

        [Fact]
        public void NoteOfAnExportedOrderGoesToMwAndIsPatchedWhenChanged()
        {
            Settings(s => { s.SyncOrderNotes = true; s.OrderNotesEmployee = "5"; });
            // Employee 5, the notes' employee, maps to MW user 50 (TypeRef 3), and order 5001 maps
            // to MW order 30 (TypeRef 8).
            _erp.Execute("INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, IDRef2, TypeRef, MWId) VALUES (1, '5', '', 3, 50), (2, '5001', '', 8, 30)");
            // Order 5001 is exported and 5002 is not, so only note 1 is expected to go up.
            _erp.Execute("INSERT INTO t..mw_OrdreHead (OrdreNr, Export, Exported) VALUES (5001, 1, 1), (5002, 1, 0)");
            _erp.Execute("INSERT INTO c..Notes (ID, Title, Message, FK_ID, FK_Type, Dato) VALUES (1, 'Nøkkel', 'Under matta', '5001', 'ordre.ordrenr', '2025-03-01'), (2, 'Ikke sendt', 'x', '5002', 'ordre.ordrenr', '2025-03-01')");
            var manager = Started();

            var first = manager.RunSyncHandler(260);
            // Single: the note on the unexported order 5002 was not sent.
            var note = StoreRows("OrderNotes").Single();
            // The MW order and user come from the registry rows above, and the ext id is built
            // from note ID 1.
            Assert.Equal(("Nøkkel", "Under matta", 30, 50, "77:1"), ((string)note["title"], (string)note["note"], (int)note["orderId"], (int)note["userId"], (string)note["orderNoteExtId"]));
            Assert.Equal((int)note["orderNoteId"], MwId(RegistryHistoryTypes.OrderNote, 1));

            _erp.Execute("UPDATE c..Notes SET Message = 'Under steinen' WHERE ID = 1");
            // Running from the first run's LastChange picks up the edited note. The check that
            // follows still finds a single MW note, so it was patched, not duplicated.
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(260, first.LastChange).Status);

            Assert.Equal("Under steinen", (string)StoreRows("OrderNotes").Single()["note"]);
        }

        /// <summary>Order 5001 and product V1 in the ERP, order lines activated from the given MW source; the host after setup.</summary>
        private MWWSyncManager OrderLineHost(OrderProductMobileWorkerSourceEnum source)
        {
            Settings(s => { s.ProductsRegisteringActivated = true; s.OrderProductMobileWorkerSource = source; });
            _erp.Execute("INSERT INTO c..ORDRE (Ordrenr, Kundenr) VALUES (5001, 1001)");
            _erp.Execute("INSERT INTO c..VARER (Varenr, Varenavn1) VALUES ('V1', 'Rør')");
            // The variable is set before Started, so the order lines' MW client finds the store
            // when the host runs.
            Environment.SetEnvironmentVariable("MWAPI_PRODUCTION", _mw); // the MW client of order lines reads its store by environment
            var manager = Started();
            return manager;
        }

        /// <summary>Cost centres downloaded into dimension type 3, which holds group 10 (ID 1).</summary>
        private void DownloadedCostCenters()
        {
            // DownloadToUni is set so MW cost centres and groups are downloaded into dimension
            // type 3.
            Settings(s => s.DimensionAsCostCenter = new DimensionAsCostCenterIntegrationSettingModel { DimensionTypeId = 3, DownloadToUni = true });
            // The type row is inserted before its first dimension.
            _erp.Execute("INSERT INTO y..Dimensjonstype (ID, Navn) VALUES (3, 'Kostnadssted')");
            Dimension(1, 10, 3, "Region Nord", null);
        }

        void IDisposable.Dispose()
        {
            // The variable is process-wide, so it is cleared before the base cleanup to keep it
            // from reaching tests that run later.
            Environment.SetEnvironmentVariable("MWAPI_PRODUCTION", null);
            Dispose();
        }

        private void Dimension(int id, int number, int type, string name, int? parentId) =>
            _erp.Execute("INSERT INTO y..Dimensjon (ID, DimTall, DimType, Navn, ParentID) VALUES (@1, @2, @3, @4, @5)", id, number, type, name, parentId);

    }
}
