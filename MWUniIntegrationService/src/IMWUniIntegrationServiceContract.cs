/*
 * Defines the duplex contract clients call: file operations return at once, and their outcomes
 * come back through the callback contract instead.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace MWUniIntegrationService
{
    /// <summary>
    /// CallbackContract lets the service call IMWUniIntegrationServiceEvents methods on the
    /// connected client.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Allowed, CallbackContract = typeof(IMWUniIntegrationServiceEvents))]
    public interface IMWUniIntegrationServiceContract
    {

        /// <summary>
        /// One-way, so the caller gets no reply or fault here and must wait for callbacks.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void DownloadFile(FileManageArgs args);

        [OperationContract(IsOneWay = true)]
        void UploadFile(FileManageArgs args);

        [OperationContract(IsOneWay = true)]
        void GetFileRevision(FileManageArgs args);


        /// <summary>
        /// Unlike the file operations, this waits for a reply and returns a bool.
        /// </summary>
        [OperationContract]
        bool Subscribe();

        [OperationContract]
        bool Unsubscribe();

        [OperationContract]
        void StopService();

    }
}
