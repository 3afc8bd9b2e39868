/*
 * Runs the sync plug-in's handlers through the host manager against the ERP database folder and MW
 * store that SyncHostTestBase prepares, then reads the ERP tables and MW JSON files each handler
 * leaves behind. Every test runs handler 10 first, because it sets the company, the integration
 * client and the connection info that the later handlers use. If the API key belongs to another
 * company, handler 10 disables every handler for the session. Handler 40 uploads ERP customers and
 * records their MW ids in registry history, 45 buffers MW changes into Import_Data, and 47 imports
 * that buffer into the ERP.
 */
using System;
using System.IO;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.MWW.Global.Common;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>The sync plug-in's handlers run as the host runs them, on an ERP database folder and an MW store made here.</summary>
    public class SyncHostTests : SyncHostTestBase
    {
        [Fact]
        public void SetupTakesTheCompanyOfTheApiKeyAndStampsTheVersion()
        {
            var manager = Host();

            // Handler 10 must return OK and leave the session enabled. It stores the company ID 5
            // from the API key's configuration both in MSSettings and on the manager, and the
            // manager also holds company number 77.
            var result = manager.RunSyncHandler(10);

            Assert.Equal(SyncHandlerStatus.OK, result.Status);
            Assert.False(manager.DisableAllHandlersinThisSession);
            Assert.Equal("5", _erp.GetSQL<string>("SELECT SValue FROM t..MSSettings WHERE SKey = 'MobileWorker_CompanyID'"));
            Assert.Equal("5", manager.MobileWorker_CompanyID);
            Assert.Equal("77", manager.MobileWorker_CompanyNumber);
            Assert.NotNull(manager.integrationClient);
            Assert.NotNull(manager.UniConnectionInfo);
            // The integration version is kept as an extended property of database t, so it is read
            // through fn_listextendedproperty rather than from a table.
            Assert.Equal("4.16.3", _erp.GetSQL<string>("SELECT TOP 1 [value] FROM t..fn_listextendedproperty(N'MWUOIntegrationVersion', default, default, default, default, default, default)"));
        }

        [Fact]
        public void SetupWithAnotherCompanysKeyStopsTheSession()
        {
            // Configuration now reports company 6 rather than the 5 that setup accepts above, so
            // setup is expected to stop the session.
            Store("Configuration", "{\"companyId\":6,\"externalSystemId\":1,\"userName\":\"api@annen.no\"}");
            var manager = Host();

            manager.RunSyncHandler(10);
            // Handler 40 runs after the session was disabled, so it should not touch the store.
            var upload = manager.RunSyncHandler(40);

            Assert.True(manager.DisableAllHandlersinThisSession);
            // A disabled handler reports Idle rather than Failed, and no Customers.json is
            // written.
            Assert.Equal(SyncHandlerStatus.Idle, upload.Status);
            Assert.False(File.Exists(Path.Combine(_mw, "Customers.json")));
        }

        [Fact]
        public void CustomersUploadPutsErpCustomersIntoMwWithTheirHistory()
        {
            var manager = Host();
            manager.RunSyncHandler(10);

            var result = manager.RunSyncHandler(40);

            Assert.Equal(SyncHandlerStatus.OK, result.Status);
            // Exactly one record result is OK, and its key converts to customer number 1001.
            Assert.Equal(1001, Convert.ToInt32(result.RecordResults.Single(r => r.Status == SyncHandlerStatus.OK).PK));
            var customer = Newtonsoft.Json.Linq.JArray.Parse(StoreText("Customers")).Single();
            Assert.Equal("1001", (string)customer["customerKey"]);
            Assert.Equal("Kunde AS", (string)customer["name"]);
            // The customerId written to the MW file must equal the MWId recorded in registry
            // history for customer 1001 under the Customer type, which links the MW record to the
            // ERP customer.
            Assert.Equal((int)customer["customerId"], _erp.GetSQL<int>("SELECT MWId FROM t..MobileWorkerRegistryHistory WHERE TypeRef = @1 AND IDRef = '1001'", (int)RegistryHistoryTypes.Customer));
        }

        [Fact]
        public void CustomerChangedInMwIsBufferedThenImportedIntoTheErp()
        {
            // MW customer 900 carries ERP customer key 1001 with a changed name, so download
            // should buffer it and import should apply it.
            Store("Customers", "[{\"customerId\":900,\"customerKey\":\"1001\",\"name\":\"Kunde Endret AS\",\"isActive\":true,\"modifyDate\":\"2025-03-01T10:00:00+00:00\"}]");
            var manager = Host();
            manager.RunSyncHandler(10);

            var download = manager.RunSyncHandler(45);
            Assert.Equal(SyncHandlerStatus.OK, download.Status);
            // Download leaves exactly one Import_Data row under agent 1100 and handler 2004, keyed
            // by the MW id as ExternalID.
            Assert.Equal(1, _erp.GetSQL<int>("SELECT COUNT(*) FROM t..Import_Data WHERE ImportAgentRef = 1100 AND Import_HandlerRef = 2004 AND ExternalID = '900'"));

            var import = manager.RunSyncHandler(47);

            Assert.Equal(SyncHandlerStatus.OK, import.Status);
            // After the import the buffered row has Status 1, and the ERP debtor's name, joined
            // through c_Name, is the MW name.
            Assert.Equal(1, _erp.GetSQL<int>("SELECT Status FROM t..Import_Data WHERE ExternalID = '900'"));
            Assert.Equal("Kunde Endret AS", _erp.GetSQL<string>("SELECT n.Name FROM c..DEBITOR d INNER JOIN c..c_Name n ON n.ID = d.NameId WHERE d.Kontonr = 1001"));
        }

        [Theory]
        [InlineData("UPDATE ty..System SET IsYearEnded = 1")]
        [InlineData("INSERT INTO uniadmin..adm_Client (number, year) VALUES (1, 2025)")]
        public void ImportStopsUnlessTheClientsOpenYearIsTheCurrentOne(string yearChange)
        {
            Store("Customers", "[{\"customerId\":900,\"customerKey\":\"1001\",\"name\":\"Kunde Endret AS\",\"modifyDate\":\"2025-03-01T10:00:00+00:00\"}]");
            var manager = Host();
            manager.RunSyncHandler(10);
            manager.RunSyncHandler(45);
            // The change is made after download has buffered the customer, so only the import step
            // runs under the broken condition.
            _erp.Execute(yearChange);

            var import = manager.RunSyncHandler(47);

            // The import fails, and the debtor keeps its original name.
            Assert.Equal(SyncHandlerStatus.Failed, import.Status);
            Assert.Equal("Kunde AS", _erp.GetSQL<string>("SELECT n.Name FROM c..DEBITOR d INNER JOIN c..c_Name n ON n.ID = d.NameId WHERE d.Kontonr = 1001"));
        }

        [Fact]
        public void CustomerJustUploadedIsNotDownloadedBack()
        {
            var manager = Host();
            manager.RunSyncHandler(10);
            // Handler 40 creates the customer in MW immediately before the download runs.
            manager.RunSyncHandler(40);

            var download = manager.RunSyncHandler(45);

            // Download must not bring the just-uploaded customer back, so it returns no record
            // results and leaves Import_Data empty.
            Assert.Equal(SyncHandlerStatus.OK, download.Status);
            Assert.Empty(download.RecordResults);
            Assert.Equal(0, _erp.GetSQL<int>("SELECT COUNT(*) FROM t..Import_Data"));
        }
    }
}
