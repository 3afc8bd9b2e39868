using System.Linq;
using Fennotor.Sync;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEnd.Tests.Sync
{
    /// <summary>Handler 60 (employees to MW users) run twice, as the host runs it, after the employee changed in the ERP.</summary>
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
    }
}
