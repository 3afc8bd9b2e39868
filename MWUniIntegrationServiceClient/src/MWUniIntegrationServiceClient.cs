/*
 * Client side of the named-pipe service. Connect creates a duplex channel to the endpoint URL
 * built by the same CreateEndPointUrl call the service uses, with this object as the callback
 * target. Requests go out through the proxy. Each callback from the service is re-raised as the
 * matching event and does nothing when no handler is attached. Connect must succeed before a
 * request or Stop, since both use the proxy it sets.
 */
using System;
using static MWUniIntegrationService.MWUniIntegrationServiceCommon;
using MWUniIntegrationService;
using System.ServiceModel;

namespace MWUniIntegrationServiceClient
{
    public class MWUniIntegrationServiceClient : IMWUniIntegrationServiceEvents, IDisposable
    {
        #region Delegates
        public delegate void FileDownloadProgressChangedHandler(FileManageArgs args);
        public delegate void FileDownloadedHandler(FileManageArgs args);
        public delegate void FileUploadProgressChangedHandler(FileManageArgs args);
        public delegate void FileUploadedHandler(FileManageArgs args);
        public delegate void ErrorFiredHandler(FileManageArgs args);
        public delegate void FileRevisionReceivedHandler(FileManageArgs args);
        #endregion

        #region Private stuff
        private IMWUniIntegrationServiceContract pipeProxy;
        private DuplexChannelFactory<IMWUniIntegrationServiceContract> pipeFactory;
        private string _error;
        #endregion

        #region Events
        public event FileDownloadProgressChangedHandler FileDownloadProgressChangedInvoke;
        public event FileDownloadedHandler FileDownloadedInvoke;
        public event FileUploadProgressChangedHandler FileUploadProgressChangedInvoke;
        public event FileUploadedHandler FileUploadedInvoke;
        public event ErrorFiredHandler ErrorFiredInvoke;
        public event FileRevisionReceivedHandler FileRevisionReceivedInvoke;
        #endregion

        #region Public Properties
        public string Error { get { return _error; } }
        #endregion

        /// <summary>
        /// Returns true once the channel object exists; a WCF channel opens on first use, so an
        /// unreachable service shows up only when a request is made. On failure the message is kept
        /// in Error and no proxy is stored.
        /// </summary>
        public bool Connect()
        {
            string pipeEndpoint = CreateEndPointUrl();
            var factory = new DuplexChannelFactory<IMWUniIntegrationServiceContract>(new InstanceContext(this), new NetNamedPipeBinding(), pipeEndpoint);
            try
            {
                pipeProxy = factory.CreateChannel();
                pipeFactory = factory;
                return true;
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns once the request is passed to the service; progress, completion and errors
        /// arrive later through the callback methods below.
        /// </summary>
        public void DownloadFile(FileManageArgs args)
        {
            pipeProxy.DownloadFile(args);
        }
        public void FileDownloadProgressChanged(FileManageArgs args)
        {
            FileDownloadProgressChangedInvoke?.Invoke(args);
        }
        public void FileDownloaded(FileManageArgs args)
        {
            FileDownloadedInvoke?.Invoke(args);
        }
        public void UploadFile(FileManageArgs args)
        {
            pipeProxy.UploadFile(args);
        }

        public void GetFileRevision(FileManageArgs args)
        {
            pipeProxy.GetFileRevision(args);
        }

        public void FileUploadProgressChanged(FileManageArgs args)
        {
            FileUploadProgressChangedInvoke?.Invoke(args);
        }

        public void FileUploaded(FileManageArgs args)
        {
            FileUploadedInvoke?.Invoke(args);
        }
        public void ErrorFired(FileManageArgs args)
        {
            ErrorFiredInvoke?.Invoke(args);
        }
        public void FileRevisionReceived(FileManageArgs args)
        {
            FileRevisionReceivedInvoke?.Invoke(args);
        }
        /// <summary>
        /// Unsubscribes, closes the factory and drops the proxy; afterwards requests and Stop throw
        /// a NullReferenceException until Connect is called again.
        /// </summary>
        public void Close()
        {
            pipeProxy?.Unsubscribe();
            pipeFactory?.Close();
            pipeProxy = null;
        }
        /// <summary>
        /// Asks the service to set its stop flag; the service's Run loop then ends within its
        /// polling interval.
        /// </summary>
        public void Stop()
        {
            pipeProxy.StopService();
        }
        /// <summary>
        /// Does the same as Close, so a client used in a using block is released the same way.
        /// </summary>
        public void Dispose()
        {
            pipeProxy?.Unsubscribe();
            pipeFactory?.Close();
            pipeProxy = null;
        }
    }
}
