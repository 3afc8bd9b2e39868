/*
 * Builds one test's environment: ERP databases, a temp folder used as the MW store, sync settings
 * that point at that folder, and an MW client built on it. It also has helpers that run SQL, seed
 * registry history, write MW entity files and read single MW rows back.
 */
using System;
using System.IO;
using System.Linq;
using BackEnd.Tests.Erp;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.History;
using MWIntegrationClient;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests.SyncService
{
    /// <summary>The ERP databases (ErpDb) and an MW API store in temp folders, a client on the store, company number 77.</summary>
    sealed class SvcEnv : IDisposable
    {
        public const string Co = "77";
        public readonly ErpDb Db = new ErpDb();
        /// <summary>
        /// A fresh GUID keeps each instance's store apart from other tests.
        /// </summary>
        public readonly string Store = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid().ToString("N"));
        public readonly MWWSyncConnectionInfo Settings = new MWWSyncConnectionInfo();
        public readonly MWClient Client;

        public SvcEnv()
        {
            Directory.CreateDirectory(Store);
            // CompanyMwwGUID carries the store's folder path, and the client is built from it, so
            // both read and write the same entity files.
            Settings.CompanyMwwGUID = Store;
            Client = new MWClient(Settings.CompanyMwwGUID, "5", "key");
        }

        /// <summary>
        /// Builds a new helper on every read, over the current Db client, MW client and settings.
        /// </summary>
        public RegistryHistoryHelpLib History => new RegistryHistoryHelpLib(Db.Client, Client, Settings, Co);

        public void Sql(string sql, params object[] args) => Db.Client.Execute(sql, args);

        /// <summary>
        /// The insert supplies ID itself as one more than the current maximum, which is 1 on an
        /// empty table, and the row is not deleted.
        /// </summary>
        public void Mapped(int type, string idRef, int mwId) =>
            Sql("INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, TypeRef, MWId, Deleted) VALUES ((SELECT ISNULL(MAX(ID), 0) + 1 FROM t..MobileWorkerRegistryHistory), @1, @2, @3, 0)", idRef, type, mwId);

        public void Mw(string entity, string json) => File.WriteAllText(Path.Combine(Store, entity + ".json"), json);

        /// <summary>
        /// Single throws unless exactly one object in the entity's JSON array has this id.
        /// </summary>
        public JObject MwRow(string entity, string idName, int id) =>
            JArray.Parse(File.ReadAllText(Path.Combine(Store, entity + ".json"))).OfType<JObject>().Single(r => (int?)r[idName] == id);

        public void Dispose()
        {
            Db.Dispose();
            // An IOException while deleting the folder is ignored, so disposal still completes
            // after the databases are closed.
            try { Directory.Delete(Store, true); } catch (IOException) { }
        }
    }
}
