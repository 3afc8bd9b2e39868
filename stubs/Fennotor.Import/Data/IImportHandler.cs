// Stand-in for the import framework's plug-in interface (Fennotor.Import.Data.IImportHandler): what DataImporter sets and calls on a handler.
using System.Data;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Import.Data
{
    public interface IImportHandler
    {
        IUniClientConnection Connection { get; set; }
        DataTable ImportData { get; set; }
        string InternalID { get; set; }
        string ExternalID { get; set; }
        string Data { get; set; }
        string Error { get; set; }
        int DataID { get; set; }
        int Import_HandlerRef { get; set; }
        int Import_SourceRef { get; set; }
        void ShowDetails();
        bool Validate();
        bool DoImport();
    }
}
