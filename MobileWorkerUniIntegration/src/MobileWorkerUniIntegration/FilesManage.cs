/*
 * Lets a Windows Forms app open, download and upload cloud-stored files through a separate
 * integration service client. EditFile builds the local paths for a job, creates any missing local
 * folders and registers the job. It then asks the service for the remote revision.
 * OnFileRevisionReceived compares that revision with the stored local metadata and either
 * downloads the file or opens the cached copy. OpenFile may wait for the editor to close and then
 * compare MD5 checksums, so that only changed files are uploaded. FileForManageList, keyed by
 * DropboxFileId, is the shared state: it blocks duplicate requests, and every service callback
 * finds its job through it.
 */
using MobileWorkerUniIntegration.HelpClasses;
using MWUniIntegrationService;
using MWUniIntegrationServiceClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using IO = System.IO;

namespace MobileWorkerUniIntegration
{
    public class FilesManage : LoggerBase, IFilesManage
    {
        /// <summary>
        /// Logger for the declaring type, used beside the LogDebug and LogError helpers inherited
        /// from LoggerBase.
        /// </summary>
        readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Delegates, Events
        /// <summary>
        /// Each event passes the job object itself, so subscribers read the percentages these
        /// handlers have just written into it.
        /// </summary>
        public delegate void DownloadFileFromDropBoxProgressChangedInvokeHandler(FileForManageInfo objFileForManageInfo);
        public event DownloadFileFromDropBoxProgressChangedInvokeHandler DownloadFileFromDropBoxProgressChangedInvoke;
        public delegate void UploadFileToDropBoxProgressChangedInvokeHandler(FileForManageInfo objFileForManageInfo);
        public event UploadFileToDropBoxProgressChangedInvokeHandler UploadFileToDropBoxProgressChangedInvoke;
        /// <summary>
        /// Raised from FileManageFailed after the job has been removed from FileForManageList.
        /// </summary>
        public delegate void FileManageFailedInvokeHandler(FileForManageInfo objFileForManageInfo);
        public event FileManageFailedInvokeHandler FileManageFailedInvoke;
        #endregion

        /// <summary>
        /// Root of the local cache, under the user's AppData folder; every per-job folder is built
        /// beneath it as storage server plus remote directory.
        /// </summary>
        String conf_FilesDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + Properties.Settings.Default.MobileWorkerClientAppDirInUserDataFolder + @"\Files";

        /// <summary>
        /// Jobs in progress. EditFile and DownloadFile refuse an id already present, and the
        /// service callbacks look jobs up here by DropboxFileId.
        /// </summary>
        private List<FileForManageInfo> FileForManageList = new List<FileForManageInfo>();

        /// <summary>
        /// A single client is shared by all jobs; Connect is called before each request, and its
        /// Error text is shown when that fails.
        /// </summary>
        private MWUniIntegrationServiceClient.MWUniIntegrationServiceClient integrationService = new MWUniIntegrationServiceClient.MWUniIntegrationServiceClient();

        /// <summary>
        /// Subscribes all six service events to the private handlers before the service executable
        /// is launched.
        /// </summary>
        public FilesManage()
        {
            integrationService.FileDownloadProgressChangedInvoke +=
                new MWUniIntegrationServiceClient.MWUniIntegrationServiceClient.FileDownloadProgressChangedHandler(this.OnDownloadFileProgressChanged);
            integrationService.FileDownloadedInvoke +=
                new MWUniIntegrationServiceClient.MWUniIntegrationServiceClient.FileDownloadedHandler(this.OnFileDownloaded);
            integrationService.FileUploadProgressChangedInvoke +=
                new MWUniIntegrationServiceClient.MWUniIntegrationServiceClient.FileUploadProgressChangedHandler(this.OnUploadFileProgressChanged);
            integrationService.FileUploadedInvoke +=
                new MWUniIntegrationServiceClient.MWUniIntegrationServiceClient.FileUploadedHandler(this.OnFileUploaded);
            integrationService.ErrorFiredInvoke +=
                new MWUniIntegrationServiceClient.MWUniIntegrationServiceClient.ErrorFiredHandler(this.OnFileManageErrorFired);
            integrationService.FileRevisionReceivedInvoke +=
                new MWUniIntegrationServiceClient.MWUniIntegrationServiceClient.FileRevisionReceivedHandler(this.OnFileRevisionReceived);
            StartIntegrationServiceApp();
        }

        /// <summary>
        /// Starts an edit job. Setting OpenForEdit makes OnFileDownloaded open the file instead of
        /// dropping the job. The job is only registered once Connect succeeds, so after a failed
        /// connect the same file can be requested again.
        /// </summary>
        public void EditFile(FileForManageInfo objFileForManageInfo)
        {
            if (FileForManageList.Any(t => t.DropboxFileId == objFileForManageInfo.DropboxFileId))
            {
                MessageBox.Show("File is in progress of process already!", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Example: server "S" and remote "/Projects/P1/O2/a.docx" give the folder
            // AppData\...\Files\S\Projects\P1\O2, because GetDirectoryName returns
            // "\Projects\P1\O2" with backslashes.
            String curr_StorageRoot = conf_FilesDirectory + @"\" + objFileForManageInfo.StorageServer + IO.Path.GetDirectoryName(objFileForManageInfo.RemoteFileToEdit);
            objFileForManageInfo.FileToEditName = IO.Path.GetFileName(objFileForManageInfo.RemoteFileToEdit);
            objFileForManageInfo.LocalFilesRoot = curr_StorageRoot;
            objFileForManageInfo.LocalFileFullPath = objFileForManageInfo.LocalFilesRoot + @"\" + objFileForManageInfo.FileToEditName;
            // Turns the directory back into the forward-slash form, e.g. "/Projects/P1/O2".
            objFileForManageInfo.RemoteFileDirectoryName = IO.Path.GetDirectoryName(objFileForManageInfo.RemoteFileToEdit).Replace("\\", "/");
            // Resets both percentages, so a reused info object starts its progress at zero.
            objFileForManageInfo.FileDownloadPercent = 0;
            objFileForManageInfo.FileUploadPercent = 0;
            objFileForManageInfo.OpenForEdit = true;

            // The project and order folder repair runs only when the exact target folder is
            // missing.
            if (! IO.Directory.Exists(curr_StorageRoot))
            {
                FixFilesRoot(conf_FilesDirectory, curr_StorageRoot, IO.Path.GetDirectoryName(objFileForManageInfo.RemoteFileToEdit), objFileForManageInfo);
            }

            if (integrationService.Connect())
            {
                // The job must be in the list before GetFileRevision, because
                // OnFileRevisionReceived looks it up by id.
                FileForManageList.Add(objFileForManageInfo);
                integrationService.GetFileRevision(
                    new MWUniIntegrationService.FileManageArgs() { 
                        Token = objFileForManageInfo.DropboxToken,
                        RemoteFile = objFileForManageInfo.RemoteFileToEdit, 
                        LocalFile = objFileForManageInfo.LocalFileFullPath, 
                        DropboxFileId = objFileForManageInfo.DropboxFileId  });
            }
            else
            {
                MessageBox.Show("Failed connect to integration service:" + "\n\n" + integrationService.Error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Plain download: LocalFileFullPath is used exactly as the caller set it, since no paths
        /// are derived here. OpenForEdit is not set, so OnFileDownloaded removes the job when it
        /// finishes.
        /// </summary>
        public void DownloadFile(FileForManageInfo objFileForManageInfo)
        {
            if (FileForManageList.Any(t => t.DropboxFileId == objFileForManageInfo.DropboxFileId))
            {
                MessageBox.Show("File is in progress of proccess!", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (integrationService.Connect())
            {
                FileForManageList.Add(objFileForManageInfo);
                integrationService.DownloadFile(
                    new MWUniIntegrationService.FileManageArgs()
                    {
                        Token = objFileForManageInfo.DropboxToken,
                        RemoteFile = objFileForManageInfo.RemoteFileToEdit,
                        LocalFile = objFileForManageInfo.LocalFileFullPath,
                        DropboxFileId = objFileForManageInfo.DropboxFileId
                    });
            }
            else
            {
                MessageBox.Show("Failed download file from Dropbox:" + "\n\n" + integrationService.Error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the MD5 as 32 uppercase hex digits; BitConverter yields "AB-CD-…" and the dashes
        /// are stripped. A missing or locked file throws to the caller.
        /// </summary>
        private string GetFileMd5ChecksumString(string inLocalFileFullPath)
        {
            string returnMd5Checksum = "";            
            using (var md5 = MD5.Create())
            {
                using (var stream = System.IO.File.OpenRead(inLocalFileFullPath))
                {
                    returnMd5Checksum = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", String.Empty);
                }
            }
            return returnMd5Checksum;
        }

        /// <summary>
        /// Any exception here, including one from the checksum or from Process.Start, is logged,
        /// reported through FileManageFailed and shown to the user.
        /// </summary>
        private void OpenFile(FileForManageInfo objFileForManageInfo)
        {
            try
            {
                // GetExtension returns ".docx" and the dot is removed, so "docx" is compared
                // exactly, case-sensitively, with the configured list of editable extensions.
                Boolean needWaitForEdit = Configuration.GetAllowEditFileExtensionList().Where(t => t == IO.Path.GetExtension(objFileForManageInfo.LocalFileFullPath).Replace(".", "")).Any();

                log.Debug("MobileWorkerUniIntegration.FilesManage.OpenFile invoked.");
                // The checksum is taken before the file is launched, so a later checksum can show
                // whether the editor saved changes.
                objFileForManageInfo.LocalFileMD5Checksum = GetFileMd5ChecksumString(objFileForManageInfo.LocalFileFullPath);
                System.Diagnostics.Process Proc = new System.Diagnostics.Process();
                // Starts the file by its path, so Windows opens it with the program associated
                // with its type.
                Proc.StartInfo = new System.Diagnostics.ProcessStartInfo(objFileForManageInfo.LocalFileFullPath);
                Proc.Start();

                // Waiting file close
                if(needWaitForEdit)
                {
                    // Blocks the calling thread until the started process exits.
                    Proc.WaitForExit();
                }

                // Uploads only an editable file whose content changed. Otherwise it raises a local
                // 100% upload progress and an upload completion, which removes the job just as a
                // real upload would.
                if (needWaitForEdit && objFileForManageInfo.LocalFileMD5Checksum != GetFileMd5ChecksumString(objFileForManageInfo.LocalFileFullPath))
                {
                    this.HandleFileEditFinish(objFileForManageInfo);
                }
                else
                {
                    MWUniIntegrationService.FileManageArgs objFileManageArgs = new MWUniIntegrationService.FileManageArgs()
                        { 
                            Percentage = 100, 
                            DropboxFileId = objFileForManageInfo.DropboxFileId
                        };
                    this.OnUploadFileProgressChanged(objFileManageArgs);

                    this.OnFileUploaded(objFileManageArgs);
                }
            }
            catch (Exception err)
            {
                log.Error("File '" + objFileForManageInfo.LocalFileFullPath + "' open failed with error: " + err.ToString());
                FileManageFailed(objFileForManageInfo);
                MessageBox.Show("File '" + objFileForManageInfo.LocalFileFullPath + "' open failed:" + "\n\n" + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uploads the local file back to the same remote path; completion then comes through
        /// OnFileUploaded. If Connect fails, only a message is shown.
        /// </summary>
        private void HandleFileEditFinish(FileForManageInfo objFileForManageInfo)
        {
            if (integrationService.Connect())
            {
                FileForManageList.Add(objFileForManageInfo);
                integrationService.UploadFile(new MWUniIntegrationService.FileManageArgs()
                    {
                        Token = objFileForManageInfo.DropboxToken, 
                        RemoteFile = objFileForManageInfo.RemoteFileToEdit, 
                        LocalFile = objFileForManageInfo.LocalFileFullPath, 
                        DropboxFileId = objFileForManageInfo.DropboxFileId 
                    });
            }
            else
            {
                MessageBox.Show("Failed upload file to Dropbox:" + "\n\n" + integrationService.Error, "Fatal feil", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds Projects\&lt;project&gt;\&lt;order&gt; under the server folder. An existing
        /// folder whose number (from GetNumberFromSubject) matches the job's project or order
        /// number is renamed to the current cloud name, so content cached under an older name is
        /// kept.
        /// </summary>
        private void FixFilesRoot(String inFilesDirectory, String inFilesRoot, String inPathInCloudStorage, FileForManageInfo objFileForManageInfo)
        {
            LogDebug("Method MobileWorkerUniIntegration.FilesManage.FixFilesRoot invoked with parameter:\n"
                + "inFilesDirectory=" + inFilesDirectory + "\n"
                + "inFilesRoot=" + inFilesRoot + "\n"
                + "inPathInCloudStorage=" + inPathInCloudStorage + "\n"
                + "ProjenMwId=" + objFileForManageInfo.FileMwProjectNumber + "\n"
                + "OrderMwId=" + objFileForManageInfo.FileMwOrderNumber);

            StringsManage objStringsManage = new StringsManage();

            // Project dirs check
            Boolean curr_ProjectDirectoryFullPathFound = false;
            // Local project folders live under the server folder; the order folders nest inside
            // the project folder.
            String curr_ProjectsRoot = conf_FilesDirectory + @"\" + objFileForManageInfo.StorageServer + @"\Projects";
            String curr_ProjectDirectoryName = objStringsManage.GetProjectFolderNameFromCloudPath(inPathInCloudStorage);
            String curr_ProjectDirectoryFullPath = curr_ProjectsRoot + @"\" + curr_ProjectDirectoryName;

            // Order dirs check
            Boolean curr_OrdereDirectoryFullPathFound = false;
            String curr_OrdersRoot = curr_ProjectDirectoryFullPath;
            String curr_OrderDirectoryName = objStringsManage.GetOrderFolderNameFromCloudPath(inPathInCloudStorage);
            String curr_OrderDirectoryFullPath = curr_OrdersRoot + @"\" + curr_OrderDirectoryName;

            try
            {
                if (! IO.Directory.Exists(curr_ProjectsRoot))
                {
                    IO.Directory.CreateDirectory(curr_ProjectsRoot);
                }

                // Project dirs check
                if (objFileForManageInfo.FileMwProjectNumber != null && objFileForManageInfo.FileMwProjectNumber.Trim() != "")
                {
                    // The directory list is copied before the loop, because Directory.Move changes
                    // the directory's contents while the loop is running.
                    foreach (String originalProjectDirname in (new List<String>(IO.Directory.EnumerateDirectories(curr_ProjectsRoot))))
                    {
                        // Keeps only the last path segment, the folder's own name.
                        String originalDirectoryName = originalProjectDirname.Substring(originalProjectDirname.LastIndexOf("\\") + 1);
                        if (objStringsManage.GetNumberFromSubject(originalDirectoryName) == objFileForManageInfo.FileMwProjectNumber)
                        {
                            // Renames only when the names differ. If two folders carry the same
                            // number, the second Move finds its target present and throws, which
                            // lands in the catch.
                            if (curr_ProjectDirectoryName != originalDirectoryName)
                            {
                                IO.Directory.Move(curr_ProjectsRoot + @"\" + originalDirectoryName, curr_ProjectDirectoryFullPath);
                            }
                            curr_ProjectDirectoryFullPathFound = true;
                        }
                    }
                }
                // A blank project number, or no matching folder, leads to a fresh folder with the
                // name taken from the cloud path.
                if (! curr_ProjectDirectoryFullPathFound)
                {
                    IO.Directory.CreateDirectory(curr_ProjectDirectoryFullPath);
                }

                // Order dirs check
                if (objFileForManageInfo.FileMwOrderNumber != null && objFileForManageInfo.FileMwOrderNumber.Trim() != "")
                {
                    foreach (String originalOrderDirname in (new List<String>(IO.Directory.EnumerateDirectories(curr_OrdersRoot))))
                    {
                        String originalDirectoryName = originalOrderDirname.Substring(originalOrderDirname.LastIndexOf("\\") + 1);
                        if (objStringsManage.GetNumberFromSubject(originalDirectoryName) == objFileForManageInfo.FileMwOrderNumber)
                        {
                            if (curr_OrderDirectoryName != originalDirectoryName)
                            {
                                IO.Directory.Move(curr_OrdersRoot + @"\" + originalDirectoryName, curr_OrderDirectoryFullPath);
                            }
                            curr_OrdereDirectoryFullPathFound = true;
                        }
                    }
                }
                if (! curr_OrdereDirectoryFullPathFound)
                {
                    IO.Directory.CreateDirectory(curr_OrderDirectoryFullPath);
                }

                // Creates any deeper remote subfolders that lie below the order folder.
                if (! IO.Directory.Exists(inFilesRoot))
                {
                    IO.Directory.CreateDirectory(inFilesRoot);
                }
            }
            catch (Exception excp)
            {
                log.Fatal(excp.ToString()
                    + "\ncurr_ProjectsRoot=" + curr_ProjectsRoot
                    + "\ncurr_ProjectDirectoryName=" + curr_ProjectDirectoryName
                    + "\ncurr_ProjectDirectoryFullPath=" + curr_ProjectDirectoryFullPath
                    + "\ncurr_OrdersRoot=" + curr_OrdersRoot
                    + "\ncurr_OrderDirectoryName=" + curr_OrderDirectoryName
                    + "\ncurr_OrderDirectoryFullPath=" + curr_OrderDirectoryFullPath);
            }
        }

        /// <summary>
        /// Returns true unless the stored metadata already records this revision. The static
        /// m_error text is logged in either branch.
        /// </summary>
        private Boolean NeedFileDownload(FileForManageInfo objFileForManageInfo)
        {
            Boolean returnValue = true;

            if (XmlSerializationMethods.CheckIfLocalRevisionSame(objFileForManageInfo, objFileForManageInfo.DropboxRevision))
            {
                returnValue = false;

                if (XmlSerializationMethods.m_error != "") { this.LogError(XmlSerializationMethods.m_error); }
            }
            else
            {
                if (XmlSerializationMethods.m_error != "") { this.LogError(XmlSerializationMethods.m_error); }
            }

            LogDebug("Method MobileWorkerUniIntegration.FilesManage.NeedFileDownload return " + returnValue.ToString());
            return returnValue;
        }

        /// <summary>
        /// Copies the service's percentage into the job and forwards the job to subscribers.
        /// </summary>
        private void OnDownloadFileProgressChanged(FileManageArgs args)
        {
            FileForManageInfo fileInfo = FileForManageList.FirstOrDefault(t => t.DropboxFileId == args.DropboxFileId);
            fileInfo.FileDownloadPercent = args.Percentage;
            if (DownloadFileFromDropBoxProgressChangedInvoke != null)
            {
                DownloadFileFromDropBoxProgressChangedInvoke(fileInfo);
            }
        }

        /// <summary>
        /// Ids that are not in the list are ignored. Edit jobs save their metadata and are then
        /// opened and stay listed; plain downloads end here.
        /// </summary>
        private void OnFileDownloaded(MWUniIntegrationService.FileManageArgs args)
        {
            FileForManageInfo fileInfo = FileForManageList.FirstOrDefault(t => t.DropboxFileId == args.DropboxFileId);
            if (fileInfo != null)
            {
                if (fileInfo.OpenForEdit)
                {
                    // The revision is recorded once its download has finished
                    if (XmlSerializationMethods.SaveLocalFileMetaInfo(fileInfo) == false)
                    {
                        this.LogError("Failed metadata file save.");
                    }

                    if (XmlSerializationMethods.m_error != "") { this.LogError(XmlSerializationMethods.m_error); }

                    OpenFile(fileInfo);
                }
                else
                {
                    FileForManageList.RemoveAll(t => t.DropboxFileId == fileInfo.DropboxFileId);
                }
            }
        }

        /// <summary>
        /// Besides the percentage, this also stores the revision reported by the service on the
        /// job.
        /// </summary>
        private void OnUploadFileProgressChanged(FileManageArgs args)
        {
            FileForManageInfo fileInfo = FileForManageList.FirstOrDefault(t => t.DropboxFileId == args.DropboxFileId);
            fileInfo.FileUploadPercent = args.Percentage;
            fileInfo.DropboxRevision = args.Revision;
            if (UploadFileToDropBoxProgressChangedInvoke != null)
            {
                UploadFileToDropBoxProgressChangedInvoke(fileInfo);
            }
        }

        /// <summary>
        /// Completing an upload ends the job, whether it was a real upload or the one OpenFile
        /// raises locally.
        /// </summary>
        private void OnFileUploaded(FileManageArgs args)
        {
            FileForManageInfo fileInfo = FileForManageList.FirstOrDefault(t => t.DropboxFileId == args.DropboxFileId);
            if (fileInfo != null)
            {
                FileForManageList.RemoveAll(t => t.DropboxFileId == fileInfo.DropboxFileId);
            }
        }

        /// <summary>
        /// Always shows the service's error text first; failure handling runs only for a job that
        /// is still listed.
        /// </summary>
        private void OnFileManageErrorFired(FileManageArgs args)
        {
            MessageBox.Show("MWUniIntegrationService returned error: " + args.Error);

            FileForManageInfo fileInfo = FileForManageList.FirstOrDefault(t => t.DropboxFileId == args.DropboxFileId);
            if (fileInfo != null)
            {
                FileManageFailed(fileInfo);
            }
        }

        // A failed job is no longer in progress, here or in the window's list
        private void FileManageFailed(FileForManageInfo objFileForManageInfo)
        {
            FileForManageList.RemoveAll(t => t.DropboxFileId == objFileForManageInfo.DropboxFileId);
            if (FileManageFailedInvoke != null)
            {
                FileManageFailedInvoke(objFileForManageInfo);
            }
        }

        /// <summary>
        /// Stores the remote revision first, since NeedFileDownload and the later metadata save
        /// both read it from the job. The job stays listed on the download path and on the
        /// direct-open path.
        /// </summary>
        private void OnFileRevisionReceived(FileManageArgs args)
        {
            FileForManageInfo fileInfo = FileForManageList.FirstOrDefault(t => t.DropboxFileId == args.DropboxFileId);
            fileInfo.DropboxRevision = args.Revision;
            if (NeedFileDownload(fileInfo))
            {
                if (integrationService.Connect())
                {
                    integrationService.DownloadFile(new MWUniIntegrationService.FileManageArgs()
                        {
                            Token = fileInfo.DropboxToken, 
                            RemoteFile = fileInfo.RemoteFileToEdit, 
                            LocalFile = fileInfo.LocalFileFullPath, 
                            DropboxFileId = fileInfo.DropboxFileId 
                        });
                }
                else
                {
                    MessageBox.Show("Failed download file from Dropbox:" + "\n\n" + integrationService.Error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                OpenFile(fileInfo);
            }
        }

        /// <summary>
        /// Builds "&lt;assembly folder&gt;/&lt;name&gt;.exe", a mixed separator that Windows
        /// accepts. The start is skipped when the assembly folder cannot be found.
        /// </summary>
        private void StartIntegrationServiceApp()
        {
            String exePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            if(! String.IsNullOrEmpty(exePath))
            {
                exePath = exePath + "/" + GlobalConstants.EXECUTABLE_NAME + ".exe";
                HelpMethods.StartApplication(exePath);
            }
        }

        /// <summary>
        /// Asks the service to stop, but only if a connection can still be made.
        /// </summary>
        public void OnMainFormClose()
        {
            if (integrationService.Connect())
            {
                integrationService.Stop();
            }
        }
    }

}
