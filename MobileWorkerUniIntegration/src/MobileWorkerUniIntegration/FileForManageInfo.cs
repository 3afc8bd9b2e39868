/*
 * One file the web page asked to edit or download: where it is in the file store, where it lies on this machine,
 * its revision, progress and the page's callback. Saved as the local revision metadata of a downloaded file.
 */
using System.Xml.Serialization;

namespace MobileWorkerUniIntegration
{
    public class FileForManageInfo
    {
        public string RemoteFileToEdit { get; set; }
        [XmlIgnore]
        public string DropboxToken { get; set; }
        public string DropboxFileId { get; set; }
        public string DropboxRevision { get; set; }
        public string StorageServer { get; set; }
        public string FileToEditName { get; set; }
        public string LocalFilesRoot { get; set; }
        public string LocalFileFullPath { get; set; }
        public string LocalFolder { get; set; }
        public string RemoteFileDirectoryName { get; set; }
        public int FileDownloadPercent { get; set; }
        public int FileUploadPercent { get; set; }
        public bool OpenForEdit { get; set; }
        public string LocalFileMD5Checksum { get; set; }
        public string FileMwProjectNumber { get; set; }
        public string FileMwOrderNumber { get; set; }
        public string CallbackFunction { get; set; }
    }
}
