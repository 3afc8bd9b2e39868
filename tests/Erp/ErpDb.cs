using System;
using System.IO;
using System.Linq;
using Fennotor.Connections.Uni;
using Fennotor.Interop.UniV3.UserConnections;

namespace BackEnd.Tests.Erp
{
    /// <summary>The ERP's databases in a temp folder, with a client connection signed in to client 1, year 2024,
    /// and the program's own tables (the parts' sql/*.sql scripts) in them.</summary>
    sealed class ErpDb : IDisposable
    {
        public readonly UniConnectionInfo Info;
        public readonly UniClientConnection Client;

        public ErpDb()
        {
            Info = new UniConnectionInfo { DataSource = Path.Combine(Path.GetTempPath(), "erp-" + Guid.NewGuid().ToString("N")), ClientNo = 1, ClientYear = 2024 };
            Client = new UniClientConnection(Info);
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            foreach (var script in Directory.GetDirectories(root, "0*").Select(d => Path.Combine(d, "sql")).Where(Directory.Exists).SelectMany(Directory.GetFiles))
                Client.Execute(File.ReadAllText(script));
        }

        public ADODB.Connection Ado => Client.US.db.Connection1;

        public void Dispose()
        {
            Ado.DbConnection.Dispose();
            try { Directory.Delete(Info.DataSource, true); } catch (IOException) { }
        }
    }
}
