/*
 * Declares one handler contract per import kind; each extends IImportHandler and adds only a
 * parameterless DoImport that reports success as a bool, so a caller can run any of them the same
 * way.
 */
using Fennotor.Import.Data;

namespace Fennotor.Import.MWW
{
    public interface IImportOrderHandler : IImportHandler
    {
        bool DoImport();
    }

    public interface IImportOrderContractHandler : IImportHandler
    {
        bool DoImport();
    }

    public interface IImportOrderNoteHandler : IImportHandler
    {
        bool DoImport();
    }

    public interface IImportDimensionHandler : IImportHandler
    {
        bool DoImport();
    }

    public interface IImportCostCenterGroupAsDimensionHandler : IImportHandler
    {
        bool DoImport();
    }

    public interface IImportCostCenterAsDimensionHandler : IImportHandler
    {
        bool DoImport();
    }

    public interface IImportOrderProductHandler : IImportHandler
    {
        bool DoImport();
    }
}
