// Stand-in for the outside library Fennotor.Login.UniV3: no sign-in; the connection is the one the settings name
// (app setting, else environment variable): UniDataSource (folder of the database files), UniClientNo, UniClientYear, UniUserId, UniUser.
using System;
using System.Configuration;
using Fennotor.Connections.Uni;

namespace Fennotor.Login.UniV3
{
    public static class FennotorUniLogin
    {
        static string Setting(string name) => ConfigurationManager.AppSettings[name] ?? Environment.GetEnvironmentVariable(name);

        static int Number(string name) => int.TryParse(Setting(name), out var n) ? n : 0;

        public static IUniConnectionInfo Login() => new UniConnectionInfo
        {
            DataSource = Setting("UniDataSource"),
            UserId = Setting("UniUser"),
            UniUserId = Number("UniUserId")
        };

        public static IUniConnectionInfo SelectClient(IUniConnectionInfo con, string appName)
        {
            con.ClientNo = Number("UniClientNo");
            con.ClientYear = Number("UniClientYear");
            return con;
        }
    }
}
