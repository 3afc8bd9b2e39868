/*
 * Tests for the handlers that push ERP master data up to MW: hour types, machine articles,
 * positions, departments as user groups, employees' user groups, storages and products. Most tests
 * run a handler once on freshly seeded ERP rows. They then change a row and run the handler again,
 * passing the first result's LastChange, so only the changed row is expected to go up. The
 * Uploaded helper checks that every record succeeded and returns the sorted ERP keys. Row and the
 * base class's MwId then check the MW store and the registry links the handler wrote. Storage and
 * product tests instead follow the upload with a deletion handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.MWW;
using Fennotor.Sync.MWW.Global.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>The master data jobs that go up (hour types, machine articles, positions, departments and employees to user groups)
    /// and the storage and product jobs, run as the host runs them after setup, each first on new ERP rows, then on changed ones.</summary>
    public class MasterDataUploadSyncTests : SyncHostTestBase
    {
        [Fact]
        public void HourTypesGoUpAsTheirKindAndAnActivityWithNoNameIsRefused()
        {
            // Activity 501 is not in the hour-status list set below, so it is expected to go up as
            // an additional hour type.
            _erp.Execute("INSERT INTO t..Activities (ActivityID, ActivityName) VALUES (501, 'Reisetid')");
            // An activity with no name produces no record at all. Uploaded would fail on an error
            // record, so 502 simply stays out.
            _erp.Execute("INSERT INTO t..Activities (ActivityID, ActivityName) VALUES (502, NULL)");
            _erp.Execute("INSERT INTO t..Activities (ActivityID, ActivityName) VALUES (503, 'Normaltid')");
            // Listing 503 makes it go up as a work hour type rather than an additional one.
            var manager = Started(s => s.TimeartsAsHourStatusesList = new List<int> { 503 });

            var created = manager.RunSyncHandler(20);

            Assert.Equal(new[] { "501", "503" }, Uploaded(created));
            Assert.True((bool)Row("HourTypes", "hourTypeKey", "503")["isWorkHour"]);
            var travel = Row("AdditionalHourTypes", "additionalHourTypeKey", "501");
            // The ext id is the company number from the base setup, a colon, and the ERP key.
            Assert.Equal("77:501", (string)travel["additionalHourTypeExtId"]);
            // The registry links ERP activity 501 to the id MW assigned.
            Assert.Equal((int)travel["additionalHourTypeId"], MwId(RegistryHistoryTypes.HourType, "501"));

            _erp.Execute("UPDATE t..Activities SET ActivityName = 'Reisetid kveld', NotActive = 1 WHERE ActivityID = 501");
            // Passing LastChange limits the second run to the row changed since, here 501 only.
            Assert.Equal(new[] { "501" }, Uploaded(manager.RunSyncHandler(20, created.LastChange)));
            travel = Row("AdditionalHourTypes", "additionalHourTypeKey", "501");
            Assert.Equal("Reisetid kveld", (string)travel["name"]);
            // NotActive = 1 in the ERP becomes isActive false in MW.
            Assert.False((bool)travel["isActive"]);
        }

        [Fact]
        public void MachineArticlesGoUpAsAdditionalHourTypesUnlessAnActivityHasTheirNumber()
        {
            // Only the articles of ArticleType 3 are candidates. M1 goes up.
            _erp.Execute("INSERT INTO c..VARER (Varenr, Varenavn1, ArticleType) VALUES ('M1', 'Gravemaskin', 3)");
            // Article '501' has the same number as activity 501, so it is left out.
            _erp.Execute("INSERT INTO c..VARER (Varenr, Varenavn1, ArticleType) VALUES ('501', 'Lift', 3)");
            // V1 has no ArticleType and is not a machine.
            _erp.Execute("INSERT INTO c..VARER (Varenr, Varenavn1) VALUES ('V1', 'Skrue')");
            _erp.Execute("INSERT INTO t..Activities (ActivityID, ActivityName) VALUES (501, 'Reisetid')");
            var manager = Started(s => s.UseMaskin = true);

            var created = manager.RunSyncHandler(30);

            Assert.Equal(new[] { "M1" }, Uploaded(created));
            var machine = Row("AdditionalHourTypes", "additionalHourTypeKey", "M1");
            Assert.Equal("77:M1", (string)machine["additionalHourTypeExtId"]);
            Assert.Equal((int)machine["additionalHourTypeId"], MwId(RegistryHistoryTypes.HourType, "M1"));

            // After this change, with the status value set here, the rerun is expected to mark M1
            // inactive.
            _erp.Execute("UPDATE c..VARER SET Varenavn1 = 'Gravemaskin stor', status = 280101 WHERE Varenr = 'M1'");
            Assert.Equal(new[] { "M1" }, Uploaded(manager.RunSyncHandler(30, created.LastChange)));
            machine = Row("AdditionalHourTypes", "additionalHourTypeKey", "M1");
            Assert.Equal("Gravemaskin stor", (string)machine["name"]);
            Assert.False((bool)machine["isActive"]);
        }

        [Fact]
        public void PositionsGoUpAndARenamedOneIsChanged()
        {
            // The title gets ID 1, which is the key the handler reports and the ext id "77:1"
            // uses.
            _erp.Execute("INSERT INTO c..tl_EmployeeTitles (Description) VALUES ('Montør')");
            var manager = Started(s => { });

            var created = manager.RunSyncHandler(50);

            Assert.Equal(new[] { "1" }, Uploaded(created));
            var position = Row("Positions", "positionExtId", "77:1");
            Assert.Equal("Montør", (string)position["name"]);
            Assert.Equal((int)position["positionId"], MwId(RegistryHistoryTypes.Position, "1"));

            _erp.Execute("UPDATE c..tl_EmployeeTitles SET Description = 'Elektriker' WHERE ID = 1");
            Assert.Equal(new[] { "1" }, Uploaded(manager.RunSyncHandler(50, created.LastChange)));
            Assert.Equal("Elektriker", (string)Row("Positions", "positionExtId", "77:1")["name"]);
        }

        [Fact]
        public void DepartmentsGoUpAsUserGroupsAndAnEndedOneIsDeactivated()
        {
            // Two dimension-2 departments plus a dimension-1 row that shares number 10.
            SeedDepartments();
            var manager = Started(s => s.DepartmetToUserGroupActivated = true);

            var created = manager.RunSyncHandler(53);

            // Keys are Dimensjon IDs, so 1 and 2 go up and the dimension-1 row (ID 3) does not.
            Assert.Equal(new[] { "1", "2" }, Uploaded(created));
            var service = Row("UserGroups", "userGroupExtId", "77:1");
            Assert.Equal("Service", (string)service["name"]);
            Assert.Equal((int)service["userGroupId"], MwId(RegistryHistoryTypes.DepartmentToUserGroup, "1"));

            // Ended = 1 turns into isActive false for the user group.
            _erp.Execute("UPDATE y..Dimensjon SET Navn = 'Service Nord', Ended = 1 WHERE ID = 1");
            Assert.Equal(new[] { "1" }, Uploaded(manager.RunSyncHandler(53, created.LastChange)));
            service = Row("UserGroups", "userGroupExtId", "77:1");
            Assert.Equal("Service Nord", (string)service["name"]);
            Assert.False((bool)service["isActive"]);
        }

        [Fact]
        public void EmployeesJoinTheUserGroupOfTheirDepartmentOnceTheyAreInMw()
        {
            SeedDepartments();
            // MW user 1 stands for the employee linked to it below.
            Store("Users", "[{\"userId\":1,\"userName\":\"ola@firma.no\"}]");
            _erp.Execute("INSERT INTO c..tl_Employee (EmployeeNumber, Dim2) VALUES (100, 10)");
            _erp.Execute("INSERT INTO c..tl_Employee (EmployeeNumber, Dim2) VALUES (101, 10)");
            // Employee 100 has a registry row with MW id 1, so it matches the MW user.
            _erp.Execute("INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, TypeRef, MWId) VALUES (1, '100', 3, 1)");
            // Employee 101's registry row has no MW id, so the handler reports an error for it.
            _erp.Execute("INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, TypeRef) VALUES (2, '101', 3)");
            var manager = Started(s => s.DepartmetToUserGroupActivated = true);
            // Handler 53 has to create the user groups first, so there is a group to join.
            manager.RunSyncHandler(53);

            var created = manager.RunSyncHandler(65);

            Assert.Single(created.RecordResults, r => r.Status == SyncHandlerStatus.OK);
            Assert.Single(created.RecordResults, r => r.Status == SyncHandlerStatus.Error);
            // Dim2 10 is matched against the dimension-2 department numbered 10 (ID 1), not the
            // dimension-1 row with the same number.
            Assert.Equal(MwId(RegistryHistoryTypes.DepartmentToUserGroup, "1"), (int)Row("Users", "userId", "1")["userGroupId"]);

            // Moving the employee to department number 20 should move the user to the group of
            // Dimensjon ID 2 on the next run.
            _erp.Execute("UPDATE c..tl_Employee SET Dim2 = 20 WHERE EmployeeNumber = 100");
            manager.RunSyncHandler(65, created.LastChange);
            Assert.Equal(MwId(RegistryHistoryTypes.DepartmentToUserGroup, "2"), (int)Row("Users", "userId", "1")["userGroupId"]);
        }

        [Fact]
        public void StoragesGoUpWithTheUnspecifiedOneAndADeletedStorageIsDeletedInMw()
        {
            _erp.Execute("INSERT INTO c..Lager (ID, Navn) VALUES (1, 'Hovedlager')");
            _erp.Execute("INSERT INTO c..Lager (ID, Navn) VALUES (2, 'Bil')");
            var manager = Started(s => s.ProductsRegisteringActivated = true);

            // Key 0 is added alongside ERP storages 1 and 2 and goes up under the name checked
            // next.
            Assert.Equal(new[] { "0", "1", "2" }, Uploaded(manager.RunSyncHandler(92)));
            Assert.Equal("Uspesifisert lager", (string)Row("Locations", "locationKey", "0")["name"]);
            var car = Row("Locations", "locationKey", "2");
            Assert.Equal("77:2", (string)car["locationExtId"]);
            Assert.Equal((int)car["locationId"], MwId(RegistryHistoryTypes.Storage, "2"));

            _erp.Execute("DELETE FROM c..Lager WHERE ID = 2");
            // Handler 93 handles storages that have gone from c..Lager since they were uploaded.
            manager.RunSyncHandler(93);

            Assert.NotNull((string)Row("Locations", "locationKey", "2")["auditDeleteDate"]);
            Assert.Null(Row("Locations", "locationKey", "1")["auditDeleteDate"]);
            // Only deleted storage 2 gets a delete date; its registry row is flagged Deleted.
            Assert.Equal(1, _erp.GetSQL<int>("SELECT Deleted FROM t..MobileWorkerRegistryHistory WHERE TypeRef = 5 AND IDRef = '2'"));
        }

        [Theory]
        [InlineData(null, "V1")]
        [InlineData("20", "V2")]
        public void ProductsGoUpWhenInStockOrElseWhenInTheChosenGroups(string group, string uploaded)
        {
            SeedProducts();
            // A null group leaves the product-group list unset; otherwise only the given group is
            // listed.
            var manager = Started(s => { s.ProductsRegisteringActivated = true; s.UploadProductsFromProductGroups = group == null ? null : new List<string> { group }; });

            // With no list, only in-stock V1 goes up. With group 20, only V2 goes up, even though
            // V1 is in stock.
            Assert.Equal(new[] { uploaded }, Uploaded(manager.RunSyncHandler(94)));

            // Single also proves the store holds just the one product.
            var product = JArray.Parse(StoreText("ProductTypes")).Single();
            Assert.Equal(uploaded, (string)product["productTypeNumber"]);
            Assert.Equal("77:" + uploaded, (string)product["productTypeExtId"]);
            Assert.Equal((int)product["productTypeId"], MwId(RegistryHistoryTypes.Product, uploaded));
        }

        [Fact]
        public void ProductDeletedInTheErpIsDeactivatedInMw()
        {
            SeedProducts();
            var manager = Started(s => s.ProductsRegisteringActivated = true);
            // V1 must be uploaded and registered before its deletion can be seen.
            manager.RunSyncHandler(94);
            _erp.Execute("DELETE FROM c..VARER WHERE Varenr = 'V1'");

            // Handler 95 deactivates MW products whose ERP article is gone.
            manager.RunSyncHandler(95);

            var product = Row("ProductTypes", "productTypeNumber", "V1");
            Assert.False((bool)product["isActive"]);
            Assert.NotNull((string)product["auditDeleteDate"]);
            Assert.Equal(1, _erp.GetSQL<int>("SELECT Deleted FROM t..MobileWorkerRegistryHistory WHERE TypeRef = 6 AND IDRef = 'V1'"));
        }

        /// <summary>Departments 10 and 20 (dimension 2) and a dimension 1 row with the number 10, which is no department.</summary>
        private void SeedDepartments()
        {
            // Dimension-2 row ID 1, number 10: the department employees with Dim2 10 belong to.
            _erp.Execute("INSERT INTO y..Dimensjon (ID, DimTall, DimType, Navn) VALUES (1, 10, 2, 'Service')");
            _erp.Execute("INSERT INTO y..Dimensjon (ID, DimTall, DimType, Navn) VALUES (2, 20, 2, 'Prosjekt')");
            // Same number 10 under dimension type 1, so matching on DimTall alone would pick the
            // wrong row.
            _erp.Execute("INSERT INTO y..Dimensjon (ID, DimTall, DimType, Navn) VALUES (3, 10, 1, 'Kontor')");
        }

        /// <summary>V1 (group 10) is in stock; V2 (group 20) is not.</summary>
        private void SeedProducts()
        {
            // V1 carries a price and, through the stock row below, quantity 5 in storage 1.
            _erp.Execute("INSERT INTO c..VARER (Varenr, Varenavn1, varegruppe, pris1) VALUES ('V1', 'Skrue', 10, 2.5)");
            // V2 has no stock row, so it goes up only when its group 20 is chosen.
            _erp.Execute("INSERT INTO c..VARER (Varenr, Varenavn1, varegruppe) VALUES ('V2', 'Mutter', 20)");
            _erp.Execute("INSERT INTO c..VareLager (lager, Vareident, Antall) VALUES (1, 'V1', 5)");
        }

        /// <summary>The host after setup (handler 10), on the sync setting changed as given.</summary>
        private MWWSyncManager Started(Action<MWWSyncConnectionInfo> change)
        {
            // The setting is saved before Started, because the host reads it when it opens the
            // setting.
            Settings(change);
            return Started();
        }

        /// <summary>
        /// Fails the test unless the run and every record are OK. Returns the ERP keys as strings,
        /// sorted so the order handlers report them in does not matter.
        /// </summary>
        private static string[] Uploaded(SyncRegisterResult result)
        {
            Assert.Equal(SyncHandlerStatus.OK, result.Status);
            Assert.All(result.RecordResults, r => Assert.Equal(SyncHandlerStatus.OK, r.Status));
            return result.RecordResults.Select(r => Convert.ToString(r.PK)).OrderBy(k => k).ToArray();
        }

        /// <summary>
        /// Single fails when the entity has no row, or more than one row, with that field value.
        /// </summary>
        private JObject Row(string entity, string field, string value) =>
            StoreRows(entity).Single(r => (string)r[field] == value);
    }
}
