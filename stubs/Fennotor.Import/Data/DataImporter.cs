// Stand-in for the import framework's importer (Fennotor.Import.Data.DataImporter): reads the t..Import_Data rows its filters select,
// hands each to the handler class that t..Import_Handler registers for the row's Import_HandlerRef, and writes back status and error (StatusText).
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import.Data
{
    public enum ImportDataStatusCode : short
    {
        ImportedSuccsess = 1,
        ImportedFailed = -1,
        ImportSkipped = -4
    }

    public class ImportDataRowEventArgs : EventArgs
    {
        public short Status { get; set; }
        public string Error { get; set; }
        public string Description { get; set; }
        public string InternalID { get; set; }
    }

    public class ImportProgressEventArgs : EventArgs
    {
        public int RowsProcessed { get; set; }
        public int RowsTotal { get; set; }
        public int RowsImported { get; set; }
        public int RowsFailed { get; set; }
        public int RowsSkipped { get; set; }
    }

    public class FennotorImportException : Exception
    {
        public FennotorImportException(string message) : base(message) { }
    }

    public class DataImporter
    {
        public IUniClientConnection Connection { get; set; }
        public IList<string> AdditionalFilter { get; set; }
        public DataTable CurrentData { get; private set; }
        public event EventHandler<ImportDataRowEventArgs> RowImported;
        public event EventHandler<ImportProgressEventArgs> ImportProgress;

        public void FetchData()
        {
            string where = "ISNULL(Status,0) IN (0,-1)";
            foreach (string filter in AdditionalFilter ?? new List<string>())
                where += " AND " + filter;
            CurrentData = Connection.ExecuteDataTable("SELECT * FROM t..Import_Data WHERE " + where + " ORDER BY ID");
        }

        public void Import()
        {
            if (CurrentData == null) FetchData();
            var progress = new ImportProgressEventArgs { RowsTotal = CurrentData.Rows.Count };
            foreach (DataRow row in CurrentData.Rows)
            {
                IImportHandler handler = CreateHandler(Convert.ToInt32(row["Import_HandlerRef"]));
                handler.Connection = Connection;
                handler.ImportData = CurrentData;
                handler.DataID = Convert.ToInt32(row["ID"]);
                handler.ExternalID = row["ExternalID"] as string;
                handler.InternalID = row["InternalID"] as string;
                handler.Data = row["Data"] as string;
                handler.Import_HandlerRef = Convert.ToInt32(row["Import_HandlerRef"]);
                int sourceRef;
                int.TryParse(row["Import_SourceRef"].ToString(), out sourceRef);
                handler.Import_SourceRef = sourceRef;
                short status;
                try
                {
                    status = (short)(handler.Validate() && handler.DoImport() ? ImportDataStatusCode.ImportedSuccsess : ImportDataStatusCode.ImportedFailed);
                }
                catch (Exception e)
                {
                    handler.Error = e.Message;
                    status = (short)ImportDataStatusCode.ImportedFailed;
                }
                Connection.Execute("UPDATE t..Import_Data SET Status = @1, StatusText = @2, InternalID = @3, ImportDate = GETDATE() WHERE ID = @4",
                    status, handler.Error ?? "", handler.InternalID, handler.DataID);

                progress.RowsProcessed++;
                if (status == (short)ImportDataStatusCode.ImportedSuccsess) progress.RowsImported++; else progress.RowsFailed++;
                RowImported?.Invoke(this, new ImportDataRowEventArgs { Status = status, Error = handler.Error ?? "", Description = row["Description"] as string, InternalID = handler.InternalID });
                ImportProgress?.Invoke(this, progress);
            }
        }

        IImportHandler CreateHandler(int handlerRef)
        {
            string className = Connection.GetSQL<string>("SELECT ClassName FROM t..Import_Handler WHERE ID = @1", handlerRef);
            Type type = string.IsNullOrEmpty(className) ? null : Type.GetType(className);
            if (type == null)
                throw new FennotorImportException($"No import handler class registered for Import_HandlerRef {handlerRef} ({className}).");
            return (IImportHandler)Activator.CreateInstance(type);
        }
    }
}
