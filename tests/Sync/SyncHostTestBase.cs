/*
 * Gives each test its own temporary folder that serves as both the ERP database and the MW store.
 * It writes the host's sync setting (type 200) and the company rows the handlers read. Tests
 * change the setting through Settings before calling Host or Started, because opening a host reads
 * the setting at that moment. Store, StoreText and StoreRows read and write the MW entities as one
 * JSON file per entity. MwId reads the registry row that links an ERP id to its MW id.
 */
using System;
using System.IO;
using System.Linq;
using Fennotor.Common.Utils;
using Fennotor.Connections.Uni;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Fennotor.Sync.MWW;
using Fennotor.Sync.MWW.Global.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>The sync host's part for the tests: an ERP database folder with the sync setting (type 200) and an MW store, made here.</summary>
    public abstract class SyncHostTestBase : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps each test's folder separate.
        /// </summary>
        protected readonly string _dir = Path.Combine(Path.GetTempPath(), "sync-" + Guid.NewGuid().ToString("N"));
        protected readonly string _mw;
        protected readonly IUniClientConnection _erp;

        protected SyncHostTestBase()
        {
            _mw = Path.Combine(_dir, "mw");
            Directory.CreateDirectory(_mw);
            // The ERP connection uses the test folder as its data source.
            _erp = new UniClientConnection(new UniConnectionInfo { DataSource = _dir, ClientNo = 1, ClientYear = 2024, UniUserId = 7 });

            // The MW address is the store folder as a file URI. Customer download from MW is on in
            // every test.
            var settings = new MWWSyncConnectionInfo { CompanyMwwGUID = new Uri(_mw).AbsoluteUri, ApiKey = "key-5", LogErrorsToDB = true, EnableDownloadCustomerNewAndUpdatesFromMW = true };
            // The setting is stored as XML under sync type 200, which Host opens.
            _erp.Execute("INSERT INTO t..SyncSettings (SyncTypeRef, ConnectionInfo, Enabled) VALUES (200, @1, 1)", SerializeUtils.ToXmlString(settings));
            // Ext ids the tests expect start with this company number, "77:".
            _erp.Execute("INSERT INTO t..MSSettings (SKey, SValue, Enabled) VALUES ('MobileWorker_CompanyNumber', '77', 1)");
            _erp.Execute("INSERT INTO t..MSSettings (SKey, SValue, Enabled) VALUES ('MobileWorker_CompanyGUID', 'guid-77', 1)");
            _erp.Execute("INSERT INTO uniadmin..adm_Client (number, year) VALUES (1, 2024)");
            _erp.Execute("INSERT INTO ty..System (IsYearEnded, HasImportedData) VALUES (0, 1)");
            // Customer 1001 gets its name through NameId 1, which refers to this row.
            _erp.Execute("INSERT INTO c..c_Name (Name) VALUES ('Kunde AS')");
            _erp.Execute("INSERT INTO c..DEBITOR (Kontonr, NameId, Ikke_Aktiv) VALUES (1001, 1, 0)");
            // The MW company's GUID matches the ERP's MobileWorker_CompanyGUID.
            Store("UserCompanies", "[{\"companyId\":5,\"companyName\":\"Firma\",\"companyGUID\":\"guid-77\"}]");
            Store("Configuration", "{\"companyId\":5,\"externalSystemId\":1,\"userName\":\"api@firma.no\"}");
        }

        public void Dispose()
        {
            // An IOException during cleanup is ignored, so it does not fail the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Overwrites the whole entity file with the given JSON.
        /// </summary>
        protected void Store(string entity, string json) => File.WriteAllText(Path.Combine(_mw, entity + ".json"), json);

        protected string StoreText(string entity) => File.ReadAllText(Path.Combine(_mw, entity + ".json"));

        protected MWWSyncManager Host()
        {
            var manager = new MWWSyncManager();
            manager.OpenSetting(_erp, 200);
            return manager;
        }

        /// <summary>The host after setup (handler 10).</summary>
        protected MWWSyncManager Started()
        {
            var manager = Host();
            // Every test host starts from a successful setup run.
            Assert.Equal(SyncHandlerStatus.OK, manager.RunSyncHandler(10).Status);
            return manager;
        }

        /// <summary>Changes the sync setting (type 200) as its settings window would.</summary>
        protected void Settings(Action<MWWSyncConnectionInfo> change)
        {
            // The setting is read, changed and written back in full, so earlier changes are kept.
            var settings = SerializeUtils.FromXmlString<MWWSyncConnectionInfo>(_erp.GetSQL<string>("SELECT ConnectionInfo FROM t..SyncSettings WHERE SyncTypeRef = 200"));
            change(settings);
            _erp.Execute("UPDATE t..SyncSettings SET ConnectionInfo = @1 WHERE SyncTypeRef = 200", SerializeUtils.ToXmlString(settings));
        }

        protected JObject[] StoreRows(string entity) => JArray.Parse(StoreText(entity)).Cast<JObject>().ToArray();

        protected int? MwId(RegistryHistoryTypes type, object erpId) =>
            _erp.GetSQL<int?>("SELECT MWId FROM t..MobileWorkerRegistryHistory WHERE TypeRef = @1 AND IDRef = @2", (int)type, erpId.ToString());
    }
}
