/*
 * Tests for the hour, order, project and customer handlers, run against the temporary ERP folder
 * and the JSON MW store set up by the base class. Each test seeds ERP rows, registry links between
 * MW ids and ERP ids, and MW entities, then starts the host. The handlers run in the order the
 * host would use: a download handler first puts records into ERP buffer tables or registry rows,
 * and a later import or upload handler reads what that run left behind. The assertions then check
 * both the ERP tables and the MW store files.
 */
using System;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Global.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>Hours, projects, orders and customers between MW and the ERP, each run as the host runs it (after handler 10).</summary>
    public class HoursAndOrdersSyncTests : SyncHostTestBase
    {
        /// <summary>
        /// One MW task for order 70 and user ext id "77:11", with one hours event 501 of type
        /// "77:300", quantity 4 and tag 5. The string is left open after that event so callers can
        /// append more events and then close the events array and the task with "]}".
        /// </summary>
        const string Task1 = "{\"taskId\":1,\"orderId\":70,\"userId\":40,\"userExtId\":\"77:11\",\"isApproved\":true,\"isExported\":false,\"description\":\"Montering\"," +
            "\"start\":\"2025-03-03T07:00:00\",\"end\":\"2025-03-03T11:00:00\",\"tags\":[{\"tagId\":5}],\"taskEvents\":[{\"taskEventId\":501,\"taskEventTypeId\":90," +
            "\"taskEventTypeExtId\":\"77:300\",\"quantity\":4,\"isHours\":true,\"isWorkHours\":true}";

        /// <summary>
        /// Links ERP id erpId to MW id mwId for the given registry type. Handlers use these rows to
        /// resolve MW ids such as orderId 70 into ERP numbers such as order 2001.
        /// </summary>
        void Registry(int id, RegistryHistoryTypes type, string erpId, int mwId) =>
            _erp.Execute("INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, TypeRef, MWId) VALUES (@1, @2, @3, @4)", id, erpId, (int)type, mwId);

        [Fact]
        public void ApprovedTasksAreBufferedMarkedExportedThenImportedAsHours()
        {
            // Activity 300 matches the event's type ext id "77:300". The buffered row is expected
            // to carry it as HourActivityRef.
            _erp.Execute("INSERT INTO t..Activities (ActivityID, ActivityName, ToInvoice) VALUES (300, 'Arbeid', 1)");
            Registry(1, RegistryHistoryTypes.Order, "2001", 70);
            Store("Tags", "[{\"tagId\":5,\"tagExtId\":\"77:dimtype3dim12\",\"tagGroupExtId\":\"77:dimtype3\"}]");
            // Task 2 moves to order 71 with event 502. No registry row maps order 71, so only task
            // 1 can be buffered.
            Store("Tasks", "[" + Task1 + "]}," + Task1.Replace("\"taskId\":1,\"orderId\":70", "\"taskId\":2,\"orderId\":71").Replace("501", "502") + "]}]");
            var manager = Started();

            var download = manager.RunSyncHandler(100);

            Assert.Equal(SyncHandlerStatus.OK, download.Status);
            var failed = download.RecordResults.Single();
            // Task 2 comes back as the one failed record, while the run as a whole still reports
            // OK.
            Assert.Equal((2, SyncHandlerStatus.Error, "Missing order nr"), (Convert.ToInt32(failed.PK), failed.Status, failed.StatusDescription));
            Assert.Equal(1, _erp.GetSQL<int>("SELECT COUNT(*) FROM t..Import_TransMain"));
            // Each value is traced to the seed. OrderRef 2001 comes from the registry link for
            // order 70, EmployeeRef 11 from userExtId "77:11", HourActivityRef 300 from "77:300",
            // Amount 4 from the quantity, and Dim3 12 from tag 5's ext id.
            Assert.Equal(1, _erp.GetSQL<int>("SELECT COUNT(*) FROM t..Import_TransMain WHERE ImportExternalID = '501' AND OrderRef = 2001 AND EmployeeRef = 11 AND HourActivityRef = 300 AND Amount = 4 AND Dim3 = 12"));
            var tasks = JArray.Parse(StoreText("Tasks"));
            // Only the buffered task is written back to the MW store as exported; the failed task
            // stays unexported.
            Assert.True((bool)tasks.Single(t => (int)t["taskId"] == 1)["isExported"]);
            Assert.False((bool)tasks.Single(t => (int)t["taskId"] == 2)["isExported"]);

            // Handler 110 works only from the buffer table that handler 100 filled, so it has to
            // run second.
            var import = manager.RunSyncHandler(110);

            Assert.Equal(SyncHandlerStatus.OK, import.Status);
            Assert.Equal(1, _erp.GetSQL<int>("SELECT COUNT(*) FROM ty..TransMain WHERE OrderRef = 2001 AND EmployeeRef = 11 AND HourActivityRef = 300 AND Amount = 4 AND Dim3 = 12"));
            // After the import, the single buffer row's Status is expected to be 1.
            Assert.Equal(1, _erp.GetSQL<int>("SELECT Status FROM t..Import_TransMain"));
        }

        [Fact]
        public void CostCenterDimensionTakesOverTheTagsAndOneOutsideTheFixedGroupIsLeftOut()
        {
            // Dimension 3 is taken from cost centers, and only from those in MW group 7.
            Settings(s => s.DimensionAsCostCenter = new DimensionAsCostCenterIntegrationSettingModel { DimensionTypeId = 3, FixedMWCostCenterGroup = true, MobileWorkerCostCenterGroupId = 7 });
            _erp.Execute("INSERT INTO t..Activities (ActivityID, ActivityName, ToInvoice) VALUES (300, 'Arbeid', 1)");
            Registry(1, RegistryHistoryTypes.Order, "2001", 70);
            Store("Tags", "[{\"tagId\":5,\"tagExtId\":\"77:dimtype3dim12\",\"tagGroupExtId\":\"77:dimtype3\"}]");
            // Cost center 8 is in group 7 with ext id "77:14". Cost center 9 is in group 99,
            // outside the fixed group.
            Store("CostCenters", "[{\"costCenterId\":8,\"groupId\":7,\"costCenterExtId\":\"77:14\"},{\"costCenterId\":9,\"groupId\":99,\"costCenterExtId\":\"77:15\"}]");
            string task1 = Task1.Replace("\"isApproved\":true", "\"isApproved\":true,\"costCenterId\":8");
            // Task 2 keeps order 70 here, so both tasks are buffered; only their cost centers
            // differ.
            Store("Tasks", "[" + task1 + "]}," + task1.Replace("\"taskId\":1", "\"taskId\":2").Replace("501", "502").Replace("\"costCenterId\":8", "\"costCenterId\":9") + "]}]");
            var manager = Started();

            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(100).Status);

            const string dim3 = "SELECT Dim3 FROM t..Import_TransMain WHERE ImportExternalID = @1";
            // Event 501 (cost center 8) gets Dim3 14 instead of the tag's 12. Event 502 (cost
            // center 9, outside group 7) falls back to the tag's 12.
            Assert.Equal((14, 12), (_erp.GetSQL<int>(dim3, "501"), _erp.GetSQL<int>(dim3, "502")));
        }

        [Fact]
        public void TaskEventAlreadyBufferedIsNotBufferedAgain()
        {
            _erp.Execute("INSERT INTO t..MSSettings (SKey, SValue, Enabled) VALUES ('MobileWorker_TasksOnWebCompared', '1', 1)");
            // Event 501 is already in the buffer under import agent 1100 before the run.
            _erp.Execute("INSERT INTO t..Import_TransMain (ImportAgentRef, ImportExternalID) VALUES (1100, '501')");
            Registry(1, RegistryHistoryTypes.Order, "2001", 70);
            // Tags are emptied and a second event 503 is appended before the events array is
            // closed. Only 503 is new.
            Store("Tasks", "[" + Task1.Replace(",\"tags\":[{\"tagId\":5}]", ",\"tags\":[]") + ",{\"taskEventId\":503,\"taskEventTypeId\":90,\"taskEventTypeExtId\":\"77:300\",\"quantity\":2,\"isHours\":true,\"isWorkHours\":true}]}]");
            var manager = Started();

            manager.RunSyncHandler(100);

            // Each id appears once, so 501 is not buffered a second time.
            Assert.Equal(new[] { "501", "503" }, _erp.GetList<string>("SELECT ImportExternalID FROM t..Import_TransMain ORDER BY ImportExternalID").ToArray());
        }

        [Fact]
        public void ProjectImportedFromMwAndItsOrderAreUploadedFromTheHostsOwnFolder()
        {
            // The from-date 01.01.2024 lies before the order date 2024-05-01 inserted below, which
            // lets handler 75 pick that order up.
            Settings(s => { s.EnableDownloadProjectNewAndUpdatesFromMW = true; s.autoCheckOrderToUploadToMWFromDate = "01.01.2024"; });
            Registry(1, RegistryHistoryTypes.Customer, "1001", 900);
            Store("Customers", "[{\"customerId\":900,\"customerKey\":\"1001\",\"name\":\"Kunde AS\",\"modifyDate\":\"2024-01-01T10:00:00+00:00\"}]");
            Store("Projects", "[{\"projectId\":60,\"name\":\"Bygg\",\"customerId\":900,\"modifyDate\":\"2025-03-01T10:00:00+00:00\"}]");
            var manager = Started();
            // Handler 117 is expected to bring MW project 60 in, and handler 119 to create it as
            // the OrderContract named 'Bygg'.
            manager.RunSyncHandler(117);
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(119).Status);
            var project = _erp.GetSQL<int>("SELECT ID FROM c..OrderContract WHERE Name = 'Bygg'");
            // The order points at the new project through Dim1, which ties the project and the
            // order uploads together.
            _erp.Execute("INSERT INTO c..ORDRE (Ordrenr, Kundenr, Kundenavn, Ordredato, Dim1) VALUES (2001, 1001, 'Kunde AS', '2024-05-01', @1)", project);

            // The three handlers run in this order. Handler 75 marks the order in mw_OrdreHead,
            // handler 80 uploads projects, and handler 90 uploads marked orders, resolving the
            // project to its MW id.
            var check = manager.RunSyncHandler(75);
            var projects = manager.RunSyncHandler(80);
            var orders = manager.RunSyncHandler(90);

            Assert.Equal(SyncHandlerStatus.OK, check.Status);
            Assert.Equal(1, _erp.GetSQL<int>("SELECT COUNT(*) FROM t..mw_OrdreHead WHERE Ordrenr = 2001 AND Export <> 0"));
            Assert.Equal(SyncHandlerStatus.OK, projects.Status);
            // The project uploaded is the ERP contract that came from MW.
            Assert.Equal(project, Convert.ToInt32(projects.RecordResults.Single(r => r.Status == SyncHandlerStatus.OK).PK));
            Assert.Equal(SyncHandlerStatus.OK, orders.Status);
            var order = JArray.Parse(StoreText("Orders")).Single();
            // The uploaded order is named after the customer of ERP customer 1001. It carries MW
            // project id 60, the id the project came from.
            Assert.Equal(("Kunde AS", 60), ((string)order["name"], (int)order["projectId"]));
        }

        [Fact]
        public void NewMwOrderBecomesAnErpOrderNamedAfterItsCustomer()
        {
            Settings(s => s.EnableDownloadOrderNewAndUpdatesFromMW = true);
            _erp.Execute("INSERT INTO c..OrderContract (ID, Name) VALUES (5, 'Bygg')");
            // Registry links resolve the MW order's projectId 60 to ERP contract 5 and customerId
            // 900 to ERP customer 1001.
            Registry(1, RegistryHistoryTypes.Project, "5", 60);
            Registry(2, RegistryHistoryTypes.Customer, "1001", 900);
            Store("Orders", "[{\"orderId\":300,\"name\":\"Service\",\"projectId\":60,\"customerId\":900,\"modifyDate\":\"2025-03-01T10:00:00+00:00\"}]");
            var manager = Started();

            // Handler 120 downloads the MW order, and handler 125 then imports it into c..Ordre.
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(120).Status);
            var import = manager.RunSyncHandler(125);

            Assert.Equal(SyncHandlerStatus.OK, import.Status);
            // Kundenavn is the ERP customer's name rather than the MW order's "Service", and Dim1
            // is contract 5.
            Assert.Equal(("Kunde AS", 5), (_erp.GetSQL<string>("SELECT Kundenavn FROM c..Ordre WHERE Kundenr = 1001"), _erp.GetSQL<int>("SELECT Dim1 FROM c..Ordre WHERE Kundenr = 1001")));
        }

        [Fact]
        public void CustomerDownloadedAndImportedTwiceKeepsOneContactPerson()
        {
            // The # in the modify date is replaced per run, so the second download sees a changed
            // customer.
            const string customer = "[{\"customerId\":900,\"customerKey\":\"1001\",\"name\":\"Kunde AS\",\"contactPerson\":\"Ola Nordmann\",\"modifyDate\":\"2030-01-0#T10:00:00+00:00\"}]";
            var manager = Started();

            foreach (var day in new[] { "1", "2" })
            {
                Store("Customers", customer.Replace("#", day));
                // Each run downloads the customer once, then handler 47 imports it.
                Assert.Single(manager.RunSyncHandler(45).RecordResults);
                Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(47).Status);
            }

            // Importing the same customer twice still leaves a single contact row for customer
            // 1001.
            Assert.Equal(1, _erp.GetSQL<int>("SELECT COUNT(*) FROM c..c_Contacts WHERE FK_ID = '1001'"));
        }

        [Fact]
        public void NextRunTakesChangesAfterTheLastOneAndTheRecordsThatFailed()
        {
            Settings(s => s.EnableDownloadOrderNewAndUpdatesFromMW = true);
            Registry(1, RegistryHistoryTypes.Project, "5", 60);
            Registry(2, RegistryHistoryTypes.Customer, "1001", 900);
            // Order 301 points at project 61, which has no registry link yet, and has an older
            // modifyDate than order 300.
            Store("Orders", "[{\"orderId\":300,\"name\":\"A\",\"projectId\":60,\"customerId\":900,\"modifyDate\":\"2025-03-01T10:00:00+00:00\"}," +
                "{\"orderId\":301,\"name\":\"B\",\"projectId\":61,\"customerId\":900,\"modifyDate\":\"2025-02-01T10:00:00+00:00\"}]");
            var manager = Started();
            var first = manager.RunSyncHandler(120);
            // The missing project link makes order 301 fail on the first run.
            Assert.Equal(SyncHandlerStatus.Failed, first.RecordResults.Single(r => Convert.ToInt32(r.PK) == 301).Status);
            // Linking project 61 to ERP contract 6 lets order 301 succeed on the next run.
            Registry(3, RegistryHistoryTypes.Project, "6", 61);

            // The same manager is reused, so the second run follows the first one.
            var second = manager.RunSyncHandler(120);

            var taken = second.RecordResults.Single();
            // Only failed order 301 is taken again. Order 300, already handled and unchanged, is
            // not returned.
            Assert.Equal((301, SyncHandlerStatus.OK), (Convert.ToInt32(taken.PK), taken.Status));
        }
    }
}
