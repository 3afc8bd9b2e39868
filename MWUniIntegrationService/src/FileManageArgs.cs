/*
 * Holds the fields of one file download, upload or revision request, and the progress, error or
 * revision sent back through the callback interface.
 */
namespace MWUniIntegrationService
{
    public class FileManageArgs
    {

        public string Token { get; set; }

        public string RemoteFile { get; set; }

        public string LocalFile { get; set; }


        public string DropboxFileId { get; set; }

        public int Percentage { get; set; }

        public string Error { get; set; }

        public string Revision { get; set; }


    }
}
