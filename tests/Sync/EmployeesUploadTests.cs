using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fennotor.Sync;
using Fennotor.Sync.MWW;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>Handler 60 (employees to MW users) run twice, as the host runs it, after the employee changed in the ERP; run twice
    /// as one handler instance, as a host that keeps its handlers runs it; and run on a fatal failure that a later one follows.</summary>
    public class EmployeesUploadTests : SyncHostTestBase
    {
        [Theory]
        [InlineData(false, 2)] // activated in MW: the update leaves its status as MW has it
        [InlineData(true, 4)]  // deleted in MW: created again, as New
        public void SecondRunRenamesTheUserAndKeepsItsMwStatus(bool deletedInMw, int status)
        {
            _erp.Execute("INSERT INTO c..c_Name (Name) VALUES ('Ola Nordmann')");
            _erp.Execute("INSERT INTO c..C_Email (NameLink, Standard, MailAdr) VALUES (2, 1, 'ola@firma.no')");
            _erp.Execute("INSERT INTO c..tl_Employee (EmployeeNumber, NameID) VALUES (10, 2)");
            var manager = Started();
            var first = manager.RunSyncHandler(60);
            Assert.Equal(SyncHandlerStatus.Success, first.Status);

            var users = JArray.Parse(StoreText("Users"));
            users[0]["status"] = 2;
            if (deletedInMw) users[0]["auditDeleteDate"] = "2025-01-15T00:00:00+00:00";
            Store("Users", users.ToString());
            _erp.Execute("UPDATE c..c_Name SET Name = 'Ola Berg' WHERE ID = 2");
            _erp.Execute("UPDATE c..tl_Employee SET LastEdit = @1 WHERE EmployeeNumber = 10", first.LastChange.Value.AddSeconds(1));
            manager = Started();
            var second = manager.RunSyncHandler(60, first.LastChange);

            Assert.Equal(new[] { "10:" + SyncHandlerStatus.Success }, second.RecordResults.Select(r => r.PK + ":" + r.Status));
            var user = StoreRows("Users").Single(u => u["auditDeleteDate"] == null || u["auditDeleteDate"].Type == JTokenType.Null);
            Assert.Equal(("Ola", "Berg", status), ((string)user["firstName"], (string)user["lastName"], (int)user["status"]));
            Assert.Equal((int)user["userId"], _erp.GetSQL<int>("SELECT MWId FROM t..MobileWorkerRegistryHistory WHERE TypeRef = 3 AND IDRef = '10'"));
        }

        [Theory]
        [InlineData(60, "10")]
        [InlineData(260, "1")] // an order note, whose handler keeps its results the same way
        public void TheSameHandlerRunAgainReturnsOnlyTheRecordsOfThatRun(int type, string pk)
        {
            _erp.Execute("INSERT INTO c..c_Name (Name) VALUES ('Ola Nordmann')");
            _erp.Execute("INSERT INTO c..C_Email (NameLink, Standard, MailAdr) VALUES (2, 1, 'ola@firma.no')");
            _erp.Execute("INSERT INTO c..tl_Employee (EmployeeNumber, NameID) VALUES (10, 2)");
            Settings(s => { s.SyncOrderNotes = true; s.OrderNotesEmployee = "5"; });
            _erp.Execute("INSERT INTO t..MobileWorkerRegistryHistory (ID, IDRef, IDRef2, TypeRef, MWId) VALUES (1, '5', '', 3, 50), (2, '5001', '', 8, 30)");
            _erp.Execute("INSERT INTO t..mw_OrdreHead (OrdreNr, Export, Exported) VALUES (5001, 1, 1)");
            _erp.Execute("INSERT INTO c..Notes (ID, Title, Message, FK_ID, FK_Type, Dato) VALUES (1, 'Nøkkel', 'Under matta', '5001', 'ordre.ordrenr', '2025-03-01')");
            var manager = new KeepingHandlers();
            manager.OpenSetting(_erp, 200);
            manager.RunSyncHandler(10);
            var first = manager.RunSyncHandler(type);
            Assert.Equal(new object[] { pk }, first.RecordResults.Select(r => r.PK));

            var second = manager.RunSyncHandler(type, first.LastChange);

            Assert.Empty(second.RecordResults);
        }

        [Fact]
        public void AFailureAfterAFatalOneLeavesTheSessionStopped()
        {
            _erp.Execute("INSERT INTO c..c_Name (Name) VALUES ('Ola Nordmann'), ('Kari Nordmann')");
            _erp.Execute("INSERT INTO c..C_Email (NameLink, Standard, MailAdr) VALUES (2, 1, 'ola@firma.no'), (3, 1, 'kari@firma.no')");
            _erp.Execute("INSERT INTO c..tl_Employee (EmployeeNumber, NameID) VALUES (10, 2)");
            _erp.Execute("INSERT INTO c..tl_Employee (EmployeeNumber, NameID, TitleRef) VALUES (11, 3, 3)"); // a position not in MW
            Store("Users", "[]");
            var manager = Started();

            using (File.Open(Path.Combine(_mw, "Users.json"), FileMode.Open, FileAccess.Read, FileShare.Read)) // the MW cannot save: a server error
                Assert.Equal(new[] { "10", "11" }, manager.RunSyncHandler(60).RecordResults.Where(r => r.Status == SyncHandlerStatus.Error).Select(r => (string)r.PK));

            Assert.True(manager.DisableAllHandlersinThisSession);
        }

        /// <summary>A host that keeps the handler it got for a type and runs that one again.</summary>
        private class KeepingHandlers : MWWSyncManager
        {
            private readonly Dictionary<int, ISyncHandler> _handlers = new Dictionary<int, ISyncHandler>();

            public override ISyncHandler GetSyncRegisterHandler(int type) =>
                _handlers.TryGetValue(type, out var handler) ? handler : _handlers[type] = base.GetSyncRegisterHandler(type);
        }
    }
}
