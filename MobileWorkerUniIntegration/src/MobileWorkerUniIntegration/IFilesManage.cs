/*
 * What the window asks of the file manager: edit or download a file of the file store, and stop when it closes.
 */
namespace MobileWorkerUniIntegration
{
    public interface IFilesManage
    {
        void EditFile(FileForManageInfo objFileForManageInfo);
        void DownloadFile(FileForManageInfo objFileForManageInfo);
        void OnMainFormClose();
    }
}
