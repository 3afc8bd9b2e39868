/*
 * Declares the callbacks a service raises on a client for file transfers, all one-way so the
 * service does not wait on the client.
 */
using System.ServiceModel;

namespace MWUniIntegrationService
{
    [ServiceContract]
    public interface IMWUniIntegrationServiceEvents
    {
        [OperationContract(IsOneWay = true)]
        void FileDownloadProgressChanged(FileManageArgs args);
        [OperationContract(IsOneWay = true)]
        void FileDownloaded(FileManageArgs args);

        [OperationContract(IsOneWay = true)]
        void FileUploadProgressChanged(FileManageArgs args);
        [OperationContract(IsOneWay = true)]
        void FileUploaded(FileManageArgs args);

        /// <summary>
        /// This callback reports a failure, and FileManageArgs has an Error field to carry it.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ErrorFired(FileManageArgs args);

        [OperationContract(IsOneWay = true)]
        void FileRevisionReceived(FileManageArgs args);
        
    }
}
