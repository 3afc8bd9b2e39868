// Stand-in for the outside library Fennotor.Connections (Uni, Uni.Extensions, Uni.SQLServer, USInterop):
// the ERP connection settings; OpenConnection gives an open connection to the SQL Server stand-in in the DataSource folder.
using System;
using System.Data.Common;
using System.Globalization;
using SqlServerStandIn;

namespace Fennotor.Connections.Uni
{
    public enum MelvivexModuleId
    {
        None,
        Mobile_Worker
    }

    public interface IUniConnectionInfo
    {
        /// <summary>The folder of the database files.</summary>
        string DataSource { get; set; }
        string UserId { get; set; }
        string Password { get; set; }
        int ClientNo { get; set; }
        int ClientYear { get; set; }
        MelvivexModuleId ModuleId { get; set; }
        int UniUserId { get; set; }
        DbConnection OpenConnection();
        object CreateUS();
    }

    public class UniConnectionInfo : IUniConnectionInfo
    {
        public string DataSource { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public int ClientNo { get; set; }
        public int ClientYear { get; set; }
        public MelvivexModuleId ModuleId { get; set; }
        public int UniUserId { get; set; }

        public DbConnection OpenConnection() => Open(DataSource);

        /// <summary>The ERP's COM object `us`, signed in to this client.</summary>
        public object CreateUS() => new UniStandIn.US(this);

        internal static DbConnection Open(string folder)
        {
            var connection = new SqlServerConnection($"Data Source={folder};Initial Catalog=t");
            connection.Open();
            return connection;
        }
    }
}

namespace Fennotor.Connections.Uni.Extensions
{
    public static class UniConnectionInfoExtensions
    {
        public static string DateTime2CustomStringFormat(this DateTime dt) => dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
}

namespace Fennotor.Connections.Uni.SQLServer
{
    internal static class SqlServerNamespace { }
}

namespace Fennotor.Connections.USInterop
{
    using Fennotor.Connections.Uni;

    /// <summary>The connection settings of the client that the ERP's object `us` is signed in to.</summary>
    public class USUniConnectionInfo : UniConnectionInfo
    {
        public USUniConnectionInfo(object us)
        {
            dynamic u = us;
            DataSource = u.DataSource;
            UserId = u.UserId;
            Password = u.Password;
            ClientNo = u.ClientNo;
            ClientYear = u.ClientYear;
            ModuleId = u.ModuleId;
            UniUserId = u.UniUserId;
        }
    }
}
