// Stand-in for the import framework's buffer writer (Fennotor.Import.Data.ImportDataItem): one row in t..Import_Data per model, Status 0 (not imported).
using System;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import.Data
{
    public class ImportDataItem
    {
        public IUniClientConnection Connection { get; set; }
        public int Import_SourceRef { get; set; }
        public int ImportAgentRef { get; set; }
        public int Import_HandlerRef { get; set; }
        public string Description { get; set; }
        public string ExternalID { get; set; }
        public string m_error;

        public bool AddToImportData(object model)
        {
            try
            {
                m_error = "";
                Connection.Execute("INSERT INTO t..Import_Data (ImportAgentRef, Import_SourceRef, Import_HandlerRef, ExternalID, Description, Data, Status) VALUES (@1, @2, @3, @4, @5, @6, 0)",
                    ImportAgentRef, Import_SourceRef, Import_HandlerRef, ExternalID, Description, StringsSerializationMethods.SerializeToString(model));
                return true;
            }
            catch (Exception e)
            {
                m_error = e.Message;
                return false;
            }
        }
    }
}
