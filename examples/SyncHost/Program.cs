// The sync host's part for the plug-in MWWSyncManager: sign in to the ERP client the settings name (UniDataSource,
// UniClientNo, UniClientYear, UniUserId: app settings or environment), take its sync setting (t..SyncSettings, type 200),
// run the handler types given on the command line in that order and print each result.
using System;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Login.UniV3;
using Fennotor.Sync;
using Fennotor.Sync.MWW;

namespace SyncHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var connection = new UniClientConnection(FennotorUniLogin.SelectClient(FennotorUniLogin.Login(), "SyncHost"));
            var manager = new MWWSyncManager();
            manager.OpenSetting(connection, 200);
            manager.Message += (sender, message) => Console.WriteLine("  " + message);

            var failed = false;
            foreach (var arg in args)
            {
                var type = int.Parse(arg);
                Console.WriteLine("Handler " + type + ":");
                var result = manager.RunSyncHandler(type);
                Console.WriteLine("Handler " + type + ": " + result.Status + " - " + result.StatusDescription);
                foreach (var record in result.RecordResults)
                    Console.WriteLine("  record " + record.PK + ": " + record.Status + " - " + record.StatusDescription);
                failed |= result.Status == SyncHandlerStatus.Error;
            }
            return failed ? 1 : 0;
        }
    }
}
