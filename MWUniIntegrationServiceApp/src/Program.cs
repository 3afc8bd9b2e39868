/*
 * Runs one process per logon session that hosts a duplex WCF service on a named pipe and carries
 * out file transfers with Dropbox for its clients. Main starts the service only when no other
 * process of the same name runs in the same session. ServiceApp.Run then blocks, polling a stop
 * flag, until StopService is called. Each transfer request captures the caller's callback channel,
 * starts an asynchronous task and returns. The task writes its results into the FileManageArgs it
 * was given and reports progress, completion, the revision or an error through that channel while
 * it stays open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.FileProperties;
using MWUniIntegrationService;

namespace MWUniIntegrationServiceApp {
	class Program {
		static void Main(string[] args) {
			if (!IsOtherInstanceRunning()) {
				ServiceApp service = new ServiceApp();
				service.Run();
			}
		}

		/// <summary>
		/// True when another process with this process's name runs in the same session; copies in
		/// other sessions are ignored, so one instance can run per logon session.
		/// </summary>
		static bool IsOtherInstanceRunning() {
			Process[] processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
			int currProcessSessionId = Process.GetCurrentProcess().SessionId;
			int currProcessId = Process.GetCurrentProcess().Id;

			return processes.Any(t => t.SessionId == currProcessSessionId && t.Id != currProcessId);
		}
	}

	/// <summary>
	/// Single makes every client talk to this one object; Reentrant lets it call back into a client
	/// during a call without deadlocking.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
	class ServiceApp : ServiceBase, IMWUniIntegrationServiceContract {
		public ServiceHost host;
		private bool _stopping;
		private Thread _workerThread;
		/// <summary>
		/// Callback channels of subscribed clients, shared by all instances because the field is
		/// static; the Contains checks keep each channel in at most once.
		/// </summary>
		private static List<IMWUniIntegrationServiceEvents> _subscribers = new List<IMWUniIntegrationServiceEvents>();

		public void StopService() {
			this._stopping = true;
		}

		public ServiceApp() {
			this.CanPauseAndContinue = true;
			this.CanShutdown = true;
			this.CanStop = true;
			this.ServiceName = GlobalConstants.SERVICE_NAME;
			this._workerThread = new Thread(this.Run);
		}

		/// <summary>
		/// Blocks the calling thread: opens the endpoint on this object, then checks the stop flag
		/// every 2000 ms, so a StopService call can take up to two seconds to end the loop.
		/// </summary>
		public void Run() {
			string address = MWUniIntegrationServiceCommon.CreateEndPointUrl();
			ServiceHost serviceHost = new ServiceHost(this);
			serviceHost.AddServiceEndpoint(typeof(IMWUniIntegrationServiceContract), new NetNamedPipeBinding(), address);
			serviceHost.Open();

			while(!_stopping) {
				Thread.Sleep(2000);
			}
		}

		/// <summary>
		/// Registers the calling client's callback channel; returns false when there is no current
		/// operation context, as when called outside a service call.
		/// </summary>
		public bool Subscribe() {
			try {
				IMWUniIntegrationServiceEvents callbackApp = OperationContext.Current.GetCallbackChannel<IMWUniIntegrationServiceEvents>();

				if(!_subscribers.Contains(callbackApp)) {
					_subscribers.Add(callbackApp);
				}

				return true;
			}
			catch(Exception) {
				return false;
			}
		}

		public bool Unsubscribe() {
			try {
				IMWUniIntegrationServiceEvents callbackApp = OperationContext.Current.GetCallbackChannel<IMWUniIntegrationServiceEvents>();

				if(_subscribers.Contains(callbackApp)) {
					_subscribers.Remove(callbackApp);
				}

				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// The callback channel is taken here while OperationContext.Current still refers to this
		/// call; the returned task is not awaited, so the operation returns once the work reaches
		/// its first await.
		/// </summary>
		public void DownloadFile(FileManageArgs args) {
			IMWUniIntegrationServiceEvents callbackApp = OperationContext.Current.GetCallbackChannel<IMWUniIntegrationServiceEvents>();
			DownloadFileAsync(args, callbackApp);
		}

		public void UploadFile(FileManageArgs args) {
			IMWUniIntegrationServiceEvents callbackApp = OperationContext.Current.GetCallbackChannel<IMWUniIntegrationServiceEvents>();
			UploadFileAsync(args, callbackApp);
		}

		public void GetFileRevision(FileManageArgs args) {
			IMWUniIntegrationServiceEvents callbackApp = OperationContext.Current.GetCallbackChannel<IMWUniIntegrationServiceEvents>();
			GetFileRevisionAsync(args, callbackApp);
		}

		/// <summary>
		/// Streams the remote file to LocalFile, creating or overwriting it, in reads of up to 1
		/// MiB and reports a percentage after each; a 2.5 MiB file read in full chunks reports 40,
		/// 80 and 100.
		/// </summary>
		private async Task DownloadFileAsync(FileManageArgs args, IMWUniIntegrationServiceEvents callbackApp) {
			try {
				DropboxClient dbx = new DropboxClient(args.Token);
				var response = await dbx.Files.DownloadAsync(args.RemoteFile);
				var fileSize = response.Response.Size;
				int bufferSize = 1024 * 1024;
				byte[] chunk = new byte[bufferSize];
				int TotalLenght = 0;
				int bytes = 0;

				using(var stream = await response.GetContentAsStreamAsync()) {
					using(var fs = new FileStream(args.LocalFile, FileMode.Create)) {
						bytes = stream.Read(chunk, 0, bufferSize);

						while(bytes > 0) {
							fs.Write(chunk, 0, bytes);
							TotalLenght += bytes;
							// Multiplying as ulong keeps 100 times the byte count from overflowing
							// int before dividing by the file size.
							args.Percentage = (int)((100 * (ulong)TotalLenght) / fileSize);
							InvokeDownloadFileProgressChangeEvent(args, callbackApp);
							bytes = stream.Read(chunk, 0, bufferSize);
						}
					}
				}

				InvokeDownloadFileFinishEvent(args, callbackApp);
			}
			catch(Exception e) {
				args.Error = e.ToString();
				InvokeErrorFiredEvent(args, callbackApp);
			}
		}

		/// <summary>
		/// Uploads through an upload session in 1024-byte chunks: the first chunk starts the
		/// session, later ones are appended at their offset, and the last one commits the file to
		/// RemoteFile, overwriting it, and stores the new revision in args.
		/// </summary>
		private async Task UploadFileAsync(FileManageArgs args, IMWUniIntegrationServiceEvents callbackApp) {
			try {
				var dbx = new DropboxClient(args.Token);

				using(FileStream stream = new FileStream(args.LocalFile, FileMode.Open)) {
					// At least one chunk, so an empty file still starts and commits a session; a
					// 2500-byte file gives 3 chunks of 1024, 1024 and 452 bytes.
					int numChunks = Math.Max(1, (int)Math.Ceiling((double)stream.Length / 1024));
					byte[] buffer = new byte[1024];
					string sessionId = null;

					for(int idx = 0; idx < numChunks; idx++) {
						var byteRead = stream.Read(buffer, 0, 1024);

						using(MemoryStream memStream = new MemoryStream(buffer, 0, byteRead)) {
							if(idx == 0) {
								var result = await dbx.Files.UploadSessionStartAsync(false, memStream);
								sessionId = result.SessionId;

								// With one chunk its bytes already went with the start call, so
								// the session is finished at offset byteRead with an empty stream.
								if(numChunks == 1) {
									UploadSessionCursor firstCursor = new UploadSessionCursor(sessionId, (ulong)byteRead);
									FileMetadata singleMetadata = await dbx.Files.UploadSessionFinishAsync(firstCursor, new CommitInfo(args.RemoteFile, mode: WriteMode.Overwrite.Instance), new MemoryStream());
									args.Revision = singleMetadata.Rev;
								}
							}
							else {
								// The offset assumes every earlier read filled the buffer, so
								// chunk 2 starts at 2048.
								UploadSessionCursor cursor = new UploadSessionCursor(sessionId, (ulong)(1024L * idx));

								if(idx == numChunks - 1) {
									FileMetadata fileMetadata = await dbx.Files.UploadSessionFinishAsync(cursor, new CommitInfo(args.RemoteFile, mode: WriteMode.Overwrite.Instance), memStream);
									args.Revision = fileMetadata.Rev;
								}
								else {
									await dbx.Files.UploadSessionAppendV2Async(new UploadSessionAppendArg(cursor), memStream);
								}
							}
						}

						// Share of bytes sent before this chunk, or 100 on the last; for 2500
						// bytes this reports 0, 40 and 100.
						args.Percentage = idx == numChunks - 1 ? 100 : (int)(100L * (1024L * idx) / stream.Length);
						InvokeUploadFileEvent(args, callbackApp);
					}
				}
			}
			catch(Exception e) {
				args.Error = e.ToString();
				InvokeErrorFiredEvent(args, callbackApp);
			}
		}

		private async Task GetFileRevisionAsync(FileManageArgs args, IMWUniIntegrationServiceEvents callbackApp) {
			try {
				DropboxClient dbx = new DropboxClient(args.Token);
				// At most one revision is asked for; Revision becomes the first entry's rev, or
				// null when the list is empty.
				ListRevisionsResult fileRevisions = await dbx.Files.ListRevisionsAsync(args.RemoteFile, null, 1);
				args.Revision = fileRevisions.Entries.Select(t => t.Rev).FirstOrDefault();

				InvokeFileRevisionReceived(args, callbackApp);
			}
			catch(Exception e) {
				args.Error = e.ToString();
				InvokeErrorFiredEvent(args, callbackApp);
			}
		}

		/// <summary>
		/// Each Invoke helper calls the client only while its channel is Opened, so a client that
		/// has closed gets no callback.
		/// </summary>
		private void InvokeDownloadFileProgressChangeEvent(FileManageArgs args, IMWUniIntegrationServiceEvents callbackApp) {
			if(((ICommunicationObject)callbackApp).State == CommunicationState.Opened) {
				callbackApp.FileDownloadProgressChanged(args);
			}
		}

		private void InvokeDownloadFileFinishEvent(FileManageArgs args, IMWUniIntegrationServiceEvents callbackApp) {
			if(((ICommunicationObject)callbackApp).State == CommunicationState.Opened) {
				// Percentage is forced to 100 for the finish callback, whatever the last progress
				// value was.
				args.Percentage = 100;
				callbackApp.FileDownloaded(args);
			}
		}

		private void InvokeUploadFileEvent(FileManageArgs args, IMWUniIntegrationServiceEvents callbackApp) {
			if(((ICommunicationObject)callbackApp).State == CommunicationState.Opened) {
				callbackApp.FileUploadProgressChanged(args);

				// The upload-finished callback follows the progress callback only on the last
				// chunk, where Percentage was set to 100.
				if(args.Percentage == 100) {
					callbackApp.FileUploaded(args);
				}
			}
		}

		private void InvokeErrorFiredEvent(FileManageArgs args, IMWUniIntegrationServiceEvents callbackApp) {
			if(((ICommunicationObject)callbackApp).State == CommunicationState.Opened) {
				callbackApp.ErrorFired(args);
			}
		}

		private void InvokeFileRevisionReceived(FileManageArgs args, IMWUniIntegrationServiceEvents callbackApp) {
			if(((ICommunicationObject)callbackApp).State == CommunicationState.Opened) {
				callbackApp.FileRevisionReceived(args);
			}
		}
	}
}
