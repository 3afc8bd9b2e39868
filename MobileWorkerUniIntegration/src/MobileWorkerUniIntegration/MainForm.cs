/*
 * Hosts a web application in an embedded Chromium browser inside a Windows form, logging the user
 * in by injecting script into the login page and saving the credentials once the dashboard loads.
 * Page script calls a registered native object, whose events start file edits and downloads
 * through FilesManage. The progress events that come back update a progress list docked at the
 * bottom of the form and are passed to the page by calling its callback function. The handlers
 * share listFileForManageInfo, the user and company properties, and the flags that steer
 * autologin. Callers construct the form, set its properties, call InitializeForm and then show it;
 * order or project selections are applied each time a page finishes loading.
 */
using CefSharp;
using CefSharp.WinForms;
using log4net;
using Fennotor.Sync.MWW.Global;
using MWUniIntegrationServiceClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace MobileWorkerUniIntegration
{
    public class MainForm : Form
    {
        /// <summary>
        /// Raised by OnInvokeExternalSyncSystem when the page asks for an external sync; it carries
        /// no arguments, so a subscriber learns only that a sync was requested.
        /// </summary>
        public event StartSyncInvokeHandler StartSyncInvoke;

        /// <summary>
        /// Offsets added to half the form height and half the form width in
        /// SetValidProgressTextPosition to place the loader label.
        /// </summary>
        private const int conf_ProgressTextTopCorrection = -20;
        private const int conf_ProgressTextLeftCorrection = -116;
        /// <summary>
        /// Token supplied by the page through SetDropBoxTokenInvoke and copied onto each file
        /// request when it starts; it keeps its initial value until the page supplies one.
        /// </summary>
        string conf_DropBoxToken = "";
        /// <summary>
        /// Edit tasks in flight, one per RemoteFileToEdit: OnEditFileInDropBox adds them, and they
        /// are removed when an upload reaches 100 or FilesManage reports a failure;
        /// MainForm_CheckOrAllTasksFinished treats a non-empty list as unfinished work.
        /// </summary>
        List<FileForManageInfo> listFileForManageInfo = new List<FileForManageInfo>();
        bool conf_ShowPreloader = true;
        /// <summary>
        /// Login URL from settings; InitializeForm may rewrite its host part from
        /// MobileWorkerWebAppUrl before creating the browser with it.
        /// </summary>
        string conf_MobileWorkerWebUrlLogin = Properties.Settings.Default.MobileWorkerWebUrlLogin;

        private readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private ChromiumWebBrowser web_view;
        /// <summary>
        /// Starts true so the first load of the login page fills and submits the form;
        /// InitializeForm clears it when no credentials are known, and HandleAutoLoginToMww clears
        /// it after its first run.
        /// </summary>
        private bool conf_DoAutoLoginInLoginWebForm = true;
        private LocalSettingsManage objLocalSettingsManage;
        private StringsManage objStringsManage;
        private WinNativeMethodsForJs objWinNativeMethodsForJs;
        private FilesManage objFilesManage;
        private EXListView objEXListView;
        private SomeTasksInProgressForm objSomeTasksInProgressForm;
        /// <summary>
        /// Set by HandleAutoLoginToMww when it starts capturing typed credentials; SaveLoginInfo
        /// writes credentials to disk only while this is true.
        /// </summary>
        private bool conf_SaveLoginInfoToLocalStorage;
        /// <summary>
        /// Set on the first completed page load; SaveWindowSize does nothing until then.
        /// </summary>
        private bool _WebViewLoadCompleted;
        private System.ComponentModel.IContainer components;
        private Label labelProgressText;

        /// <summary>
        /// Gates both LoadWindowSize and SaveWindowSize.
        /// </summary>
        private bool _showDialog;
        public bool showDialog
        {
            get { return _showDialog; }
            set { _showDialog = value; }
        }

        private string _UserName = "";
        public string UserName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }

        private string _UserPassword = "";
        public string UserPassword
        {
            get { return _UserPassword; }
            set { _UserPassword = value; }
        }

        private string _UserId = "";
        public string UserId
        {
            get { return _UserId; }
            set { _UserId = value; }
        }
        
        bool _UserIsAdmin;
        public bool UserIsAdmin
        {
            get { return _UserIsAdmin; }
            set { _UserIsAdmin = value; }
        }

        private string _UserEmail = "";
        public string UserEmail
        {
            get { return _UserEmail; }
            set { _UserEmail = value; }
        }
                
        private string _CompanyNavn = "";
        public string CompanyNavn
        {
            get { return _CompanyNavn; }
            set { _CompanyNavn = value; }
        }

        string _CompanyNo = "";
        public string CompanyNo
        {
            get { return _CompanyNo; }
            set
            {
                _CompanyNo = value;
            }
        }

        int _ExternalSystemId;
        public int ExternalSystemId
        {
            get { return _ExternalSystemId; }
            set { _ExternalSystemId = value; }
        }

        private string _CompanyCountryCode = "NO";
        public string CompanyCountryCode
        {
            get { return _CompanyCountryCode; }
            set { _CompanyCountryCode = value; }
        }

        private string _CompanyPostalNumber = "";
        public string CompanyPostalNumber
        {
            get { return _CompanyPostalNumber; }
            set { _CompanyPostalNumber = value; }
        }

        private string _CompanyCity = "";
        public string CompanyCity
        {
            get { return _CompanyCity; }
            set { _CompanyCity = value; }
        }

        private string _CompanyPhone = "";
        public string CompanyPhone
        {
            get { return _CompanyPhone; }
            set { _CompanyPhone = value; }
        }

        private string _CompanyFax = "";
        public string CompanyFax
        {
            get { return _CompanyFax; }
            set { _CompanyFax = value; }
        }

        private string _CompanyEmail = "";
        public string CompanyEmail
        {
            get { return _CompanyEmail; }
            set { _CompanyEmail = value; }
        }

        private string _CompanyWebsite = "";
        public string CompanyWebsite
        {
            get { return _CompanyWebsite; }
            set { _CompanyWebsite = value; }
        }

        private string _CompanyContactPerson = "";
        public string CompanyContactPerson
        {
            get { return _CompanyContactPerson; }
            set { _CompanyContactPerson = value; }
        }

        private string _CustomInitialPage = "";
        public string CustomInitialPage
        {
            get { return _CustomInitialPage; }
            set { _CustomInitialPage = value; }
        }

        private string _CompanyMobileWorkerGUID = "";
        public string CompanyMobileWorkerGUID
        {
            get { return _CompanyMobileWorkerGUID; }
            set { _CompanyMobileWorkerGUID = value; }
        }

        private string _CompanyMobileWorkerID = "";
        public string CompanyMobileWorkerID
        {
            get { return _CompanyMobileWorkerID; }
            set { _CompanyMobileWorkerID = value; }
        }

        private string _FilesStorageConnectionString1 = "";
        public string FilesStorageConnectionString1
        {
            get { return _FilesStorageConnectionString1; }
            set { _FilesStorageConnectionString1 = value; }
        }

        /// <summary>
        /// Project number from an order, kept as text for the empty test in the load handler and as
        /// an int for SetProject; SetProjectFromOrder sets both together.
        /// </summary>
        string _projectFromOrder = "";
        int _projectFromOrderINT; 

        private string _ProjectNo = "";
        public string ProjectNo
        {
            get { return _ProjectNo; }
            set { _ProjectNo = value; }
        }

        private string _ProjectName = "";
        public string ProjectName
        {
            get { return _ProjectName; }
            set { _ProjectName = value; }
        }

        /// <summary>
        /// Order number as text; while it is not empty it takes precedence over any project on each
        /// completed page load. SetOrder(int) sets it together with its int twin.
        /// </summary>
        private string _OrderNr = "";
        int _OrderNrINT;

        public string UserEmployeeId { get; set; }

        /// <summary>
        /// When not blank at InitializeForm time, replaces the host in the login URL and is passed
        /// on to the native JS object.
        /// </summary>
        public string MobileWorkerWebAppUrl { get; set; }

        /// <summary>
        /// Sets up logging, CEF and the helper objects, then the designer controls.
        /// InitializeComponent must run before SetValidProgressTextPosition and the preloader
        /// calls, because it creates labelProgressText. The browser created here is not added to
        /// Controls; InitializeForm reassigns web_view and adds that instance.
        /// </summary>
        public MainForm()
        {
            // Load Log4Net configuration
            try
            {
                // log4net reads its configuration from an XML file next to the executable; a
                // failure is only logged, so the form still starts.
                log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(System.Windows.Forms.Application.StartupPath + "\\log4net_MobileWorkerClientConf.xml"));
            }
            catch (Exception e)
            {
                log.Error("Failed  ActivateForDx(): " + e.ToString());
            }

            log.Debug("MobileWorkerUniIntegration.MainForm() contructor invoked. CEF.IsInitialized=" + Cef.IsInitialized.ToString());

            // Setup CefSharp initial settings
            InitializeCEF();

            // Create intialized web_view object
            web_view = new ChromiumWebBrowser(Properties.Settings.Default.MobileWorkerWebUrlLogin);
            objStringsManage = new StringsManage();
            objWinNativeMethodsForJs = new WinNativeMethodsForJs();
            objFilesManage = new FilesManage();
            objEXListView = new EXListView();
            objSomeTasksInProgressForm = new SomeTasksInProgressForm();
                        
            InitializeComponent();

            SetValidProgressTextPosition();

            // conf_ShowPreloader is true as declared, so the loader label stays visible until
            // Web_view_LoadingStateChanged hides it.
            if (conf_ShowPreloader)
            {
                PreloaderText("Loading MWW...");
            }
            else
            {
                PreloaderHide();
            }

            objEXListView.MySortBrush = SystemBrushes.ControlLight;
            objEXListView.MyHighlightBrush = Brushes.Goldenrod;
            objEXListView.GridLines = true;
            objEXListView.ControlPadding = 4;
            // Docked at the bottom and hidden until a file row exists;
            // FilesProgressListNewEditBegin shows it and FilesProgressListUpdate hides it once no
            // rows remain.
            objEXListView.Dock = System.Windows.Forms.DockStyle.Bottom;
            objEXListView.Height = 200;
            objEXListView.Scrollable = true;
            objEXListView.Visible = false;
            this.Controls.Add(objEXListView);

            // Column order fixes the sub-item indexes used elsewhere: 0 item text, 1 percent text,
            // 2 progress bar, 3 info, 4 file path. FilesProgressListUpdate and
            // FileDownloadUploadInProgress match rows on index 4.
            objEXListView.Columns.Add(new EXColumnHeader("", 0));
            objEXListView.Columns.Add(new EXColumnHeader("Progress %", 120));
            objEXListView.Columns.Add(new EXColumnHeader("Progress", 200));
            objEXListView.Columns.Add(new EXColumnHeader("Info", 200));
            objEXListView.Columns.Add(new EXColumnHeader("File", 300));

            // Register functions for handling events
            objFilesManage.DownloadFileFromDropBoxProgressChangedInvoke += new FilesManage.DownloadFileFromDropBoxProgressChangedInvokeHandler(OnDownloadFileFromDropBoxProgressChanged);
            // Progress and failure events from FilesManage; each handler re-posts itself to the UI
            // thread before touching controls.
            objFilesManage.UploadFileToDropBoxProgressChangedInvoke += new FilesManage.UploadFileToDropBoxProgressChangedInvokeHandler(OnUploadFileToDropBoxProgressChanged);
            objFilesManage.FileManageFailedInvoke += new FilesManage.FileManageFailedInvokeHandler(OnFileManageFailed);
                        
            log.Debug("Constructor completed.");
        }

        /// <summary>
        /// Handler for the page's SetDropBoxTokenInvoke; only requests started after this point get
        /// the new token, because the token is copied when a request begins.
        /// </summary>
        void OnSetDropBoxTokenInvoke(string dropboxToken)
        {
            conf_DropBoxToken = dropboxToken;
        }

        /// <summary>
        /// Lets the handlers below re-post themselves to the UI thread with the same argument.
        /// </summary>
        private delegate void FileForManageInfoParameterDelegate(FileForManageInfo value);
        private delegate void IntStringParameterDelegate(int inValue1, string inValue2);
        private delegate void IntegerParameterDelegate(int value);
        public delegate void InvokeExternalSyncSystemHandler();
        public delegate void StartSyncInvokeHandler();
        private delegate void StringParameterDelegate(string value);

        /// <summary>
        /// Starts an edit of a file the page asked for. If the call arrives off the UI thread, it
        /// is re-posted with BeginInvoke and returns at once; the re-posted call then runs with
        /// InvokeRequired false.
        /// </summary>
        private void OnEditFileInDropBox(FileForManageInfo objFileForManageInfo)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new FileForManageInfoParameterDelegate(OnEditFileInDropBox), new object[] { objFileForManageInfo });
                return;
            }

            //check edit already exists
            if (!listFileForManageInfo.Any(a => a.RemoteFileToEdit == objFileForManageInfo.RemoteFileToEdit))
            {
                objFileForManageInfo.DropboxToken = this.conf_DropBoxToken;
                // Listed before EditFile starts, so progress or failure events from FilesManage
                // can find and remove the task by RemoteFileToEdit.
                listFileForManageInfo.Add(objFileForManageInfo);
                objFileForManageInfo.FileDownloadPercent = 0;
                FilesProgressListNewEditBegin(objFileForManageInfo.StorageServer, objFileForManageInfo.RemoteFileToEdit);
                objFilesManage.EditFile(objFileForManageInfo);
            }
            else
            {
                // A second request for a RemoteFileToEdit that is already listed is only logged,
                // so one file gets neither two concurrent edits nor two rows from this path.
                log.Warn("Ignorring file " + objFileForManageInfo.RemoteFileToEdit + " edit invoke, because edit in progress.");
            }
        }

        /// <summary>
        /// Downloads to a folder the user picks; cancelling or picking nothing does nothing.
        /// Downloads are not added to listFileForManageInfo, so they do not count in
        /// MainForm_CheckOrAllTasksFinished.
        /// </summary>
        private void OnDownloadFileFromDropBox(FileForManageInfo objFileForManageInfo)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new FileForManageInfoParameterDelegate(OnDownloadFileFromDropBox), new object[] { objFileForManageInfo });
                return;
            }

            FolderBrowserDialog saveFileDialog = new FolderBrowserDialog();
            if (saveFileDialog.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(saveFileDialog.SelectedPath))
            {
                objFileForManageInfo.LocalFolder = saveFileDialog.SelectedPath;
                objFileForManageInfo.DropboxToken = this.conf_DropBoxToken;
                objFileForManageInfo.FileToEditName = Path.GetFileName(objFileForManageInfo.RemoteFileToEdit);
                objFileForManageInfo.LocalFilesRoot = objFileForManageInfo.LocalFolder;
                // Example: RemoteFileToEdit "/Docs/a.pdf" and folder "C:\Out" give FileToEditName
                // "a.pdf" and LocalFileFullPath "C:\Out\a.pdf". Path.GetDirectoryName returns
                // "\Docs" on Windows, so RemoteFileDirectoryName becomes "/Docs".
                objFileForManageInfo.LocalFileFullPath = objFileForManageInfo.LocalFilesRoot + "\\" + objFileForManageInfo.FileToEditName;
                objFileForManageInfo.RemoteFileDirectoryName = Path.GetDirectoryName(objFileForManageInfo.RemoteFileToEdit).Replace("\\", "/");
                objFileForManageInfo.FileDownloadPercent = 0;
                objFileForManageInfo.FileUploadPercent = 0;
                FilesProgressListNewEditBegin(objFileForManageInfo.StorageServer, objFileForManageInfo.RemoteFileToEdit);
                objFilesManage.DownloadFile(objFileForManageInfo);
            }
        }

        private delegate void ObjectParameterDelegate(object value);
        /// <summary>
        /// Reports download progress to the page in steps of ten.
        /// </summary>
        private void OnDownloadFileFromDropBoxProgressChanged(FileForManageInfo objFileForManageInfo)
        {
            // The filter runs before marshalling, so skipped values cost no UI-thread work: 37
            // returns here, while 40 and 100 go on.
            if (objFileForManageInfo.FileDownloadPercent % 10 != 0)
            {
                return;
            }
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new FileForManageInfoParameterDelegate(OnDownloadFileFromDropBoxProgressChanged), new object[] { objFileForManageInfo });
                return;
            }
            // Plain downloads use the same "OpenFileForEdit" row update, because
            // OnDownloadFileFromDropBox also adds a row.
            FilesProgressListUpdate(objFileForManageInfo, "OpenFileForEdit");

            string js = "";

            //Progress
            if (objFileForManageInfo.FileDownloadPercent < 100)
            {
                // Below 100 the page callback gets code '002' with fileId and currentProgress; at
                // 100 it gets '001' with only fileId. Example: callback "cb", id "x" and 40 give
                // cb('002',{fileId:'x',currentProgress:40});.
                js = objFileForManageInfo.CallbackFunction + "('002'," +
                    "{fileId:'" + objFileForManageInfo.DropboxFileId + "'," +
                    "currentProgress:" + objFileForManageInfo.FileDownloadPercent.ToString() + "});";
            }
            else
            {
                //File download completed
                js = objFileForManageInfo.CallbackFunction + "('001',{fileId:'" + objFileForManageInfo.DropboxFileId + "'});";
            }

            // ExecuteScriptAsync does not wait for the script, so the log line records what was
            // sent, not what the page did with it.
            web_view.ExecuteScriptAsync(js);
            log.Debug("Executed JavaScript: " + js);
        }

        /// <summary>
        /// Reports upload progress; unlike downloads, every percent value is passed on.
        /// </summary>
        private void OnUploadFileToDropBoxProgressChanged(FileForManageInfo objFileForManageInfo)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new FileForManageInfoParameterDelegate(OnUploadFileToDropBoxProgressChanged), new object[] { objFileForManageInfo });
                return;
            }

            FilesProgressListUpdate(objFileForManageInfo, "UploadFile");

            string js = "";

            //Progress
            if (objFileForManageInfo.FileUploadPercent < 100)
            {
                // Code '004' carries progress; at 100, code '005' carries the revision in Rev.
                js = objFileForManageInfo.CallbackFunction + "('004'," +
                    "{fileId:'" + objFileForManageInfo.DropboxFileId + "'," +
                    "currentProgress:" + objFileForManageInfo.FileUploadPercent.ToString() + "});";
            }
            else
            {
                //File upload completed
                js = objFileForManageInfo.CallbackFunction + "('005'," +
                    "{fileId:'" + objFileForManageInfo.DropboxFileId + "'," +
                    "Rev:'" + objFileForManageInfo.DropboxRevision + "'});";

                //Remove from process list
                listFileForManageInfo.RemoveAll(a => a.RemoteFileToEdit == objFileForManageInfo.RemoteFileToEdit);
                // The task is removed before this check, so
                // MainForm_CheckOrAllTasksFinished(false, true) closes the waiting dialog when
                // this was the last task.
                MainForm_CheckOrAllTasksFinished(false, true);

                log.Debug("MobileWorkerUniIntegration.MainForm.OnUploadFileToDropBoxProgressChanged (objFileForManageInfo.FileUploadPercent=" + objFileForManageInfo.FileUploadPercent.ToString() + ").");
                log.Debug("Execute final JavaScript: " + js);
            }

            web_view.ExecuteScriptAsync(js);
            log.Debug("Executed JavaScript: " + js);

        }

        /// <summary>
        /// Drops a failed task from the list and repeats the dialog check; neither the page nor the
        /// progress row is touched here.
        /// </summary>
        private void OnFileManageFailed(FileForManageInfo objFileForManageInfo)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new FileForManageInfoParameterDelegate(OnFileManageFailed), new object[] { objFileForManageInfo });
                return;
            }

            //Remove from process list
            listFileForManageInfo.RemoveAll(a => a.RemoteFileToEdit == objFileForManageInfo.RemoteFileToEdit);
            MainForm_CheckOrAllTasksFinished(false, true);
        }

        /// <summary>
        /// Adds one row per started task, wrapped in BeginUpdate and EndUpdate so the list redraws
        /// once.
        /// </summary>
        void FilesProgressListNewEditBegin(string inStorageServer, string inFileToEdit)
        {
            //List one row per file
            objEXListView.Visible = true;
            objEXListView.BeginUpdate();

            // Progress bar
            EXListViewItem rowFileProgressDescription = new EXListViewItem();
            rowFileProgressDescription.SubItems.Add("0 %");

            // An EXControlListViewSubItem holds a reference to the progress bar
            EXControlListViewSubItem rowFileProgressBar = new EXControlListViewSubItem();

            // The 0 to 100 range matches the percent values later written to Value; a value
            // outside it makes the ProgressBar setter throw.
            ProgressBar newProgressBar = new ProgressBar();
            // This is just a convenient place to keep a reference for our use
            newProgressBar.Tag = rowFileProgressDescription;
            newProgressBar.Minimum = 0;
            newProgressBar.Maximum = 100;
            newProgressBar.Step = 1;
            newProgressBar.Value = 0;

            // AddControlToSubItem binds the bar to this sub-item, so the list moves and resizes
            // the bar with its row.
            rowFileProgressDescription.SubItems.Add(rowFileProgressBar);

            // Associate them together and they will resize and move when the list is modified
            objEXListView.AddControlToSubItem(newProgressBar, rowFileProgressBar);

            //Progress info
            rowFileProgressDescription.SubItems.Add("Opening file from " + inStorageServer);

            //File name
            rowFileProgressDescription.SubItems.Add(inFileToEdit);

            // Add the item after, everything is defined
            objEXListView.Items.Add(rowFileProgressDescription);

            // Re-enable updates
            objEXListView.EndUpdate();
        }
        
        /// <summary>
        /// Updates every row whose file column equals RemoteFileToEdit. "OpenFileForEdit" reads
        /// FileDownloadPercent and "UploadFile" reads FileUploadPercent; any other action string
        /// changes nothing.
        /// </summary>
        void FilesProgressListUpdate(Object inFileForManageInfo, string inAction) {
            FileForManageInfo objFileForManageInfo = (FileForManageInfo)inFileForManageInfo;

            if (objEXListView.Items.Count > 0)
            {
                objEXListView.Visible = true;
                foreach (EXListViewItem eItem in objEXListView.Items)
                {
                    if (eItem.SubItems[4].Text == objFileForManageInfo.RemoteFileToEdit)
                    {
                        if (inAction == "OpenFileForEdit")
                        {
                            eItem.SubItems[1].Text = objFileForManageInfo.FileDownloadPercent + " %";

                            // The subitem we want, has a control stored in the Subitem's Tag property, we call it MyControl
                            ((ProgressBar)((EXControlListViewSubItem)eItem.SubItems[2]).MyControl).Value = objFileForManageInfo.FileDownloadPercent;

                            // A finished download means the file is now open locally, so the info
                            // text becomes "File editing...".
                            if (objFileForManageInfo.FileDownloadPercent >= 100)
                            {
                                eItem.SubItems[3].Text = "File editing...";
                            }
                            else
                            {
                                eItem.SubItems[3].Text = "Downloading...";
                            }
                        }
                        
                        if (inAction == "UploadFile")
                        {
                            eItem.SubItems[1].Text = objFileForManageInfo.FileUploadPercent + " %";

                            // The subitem we want, has a control stored in the Subitem's Tag property, we call it MyControl
                            ((ProgressBar)((EXControlListViewSubItem)eItem.SubItems[2]).MyControl).Value = objFileForManageInfo.FileUploadPercent;

                            // Upload 0 marks the start; from 1 upward the row says "Uploading...",
                            // and at 100 the row is removed. This is the only place where rows
                            // leave the list.
                            if (objFileForManageInfo.FileUploadPercent == 0)
                            {
                                eItem.SubItems[3].Text = "File uploading started...";
                            }
                            else
                            {
                                eItem.SubItems[3].Text = "Uploading...";
                                if (objFileForManageInfo.FileUploadPercent >= 100)
                                {
                                    eItem.SubItems[3].Text = "Upload done...";
                                    eItem.Remove();
                                }
                            }
                        }
                    }
                }
            }

            // Hides the list once the last row is gone, so it no longer takes space at the bottom.
            if (objEXListView.Items.Count == 0)
            {
                objEXListView.Visible = false;
            }
        }

        /// <summary>
        /// True when any row's file column equals inFile; rows stay until their upload reaches 100,
        /// so a finished download still counts.
        /// </summary>
        private bool FileDownloadUploadInProgress(string inFile)
        {
            bool currReturn = false;

            if (objEXListView.Items.Count > 0)
            {
                foreach (EXListViewItem eItem in objEXListView.Items)
                {
                    if (eItem.SubItems[4].Text == inFile)
                    {
                        currReturn = true;
                    }
                }
            }

            return currReturn;
        }

        /// <summary>
        /// Runs after the caller has set the user, company and URL properties and before the form
        /// is shown. It reads stored credentials, wires the bridge events and creates the browser
        /// that is added to the form.
        /// </summary>
        public void InitializeForm()
        {
            log.Debug("InitializeForm() method invoked.");

            //Get users stored credentials from local store file
            ReadLocalSettings();

            log.Debug("From configuration file loaded user " + this.UserName);

            if (MobileWorkerWebAppUrl != null && MobileWorkerWebAppUrl.Trim() != "")
            {
                conf_MobileWorkerWebUrlLogin = conf_MobileWorkerWebUrlLogin.Replace("https://mwwebapp.example", MobileWorkerWebAppUrl);
                if (objWinNativeMethodsForJs != null)
                    objWinNativeMethodsForJs.MobileWorkerWebAppUrl = MobileWorkerWebAppUrl;
                log.Debug("conf_MobileWorkerWebUrlLogin changed to " + conf_MobileWorkerWebUrlLogin);
            }

            //Register Native methods for Javascript object event handlers
            objWinNativeMethodsForJs.EditFileInDropBoxInvoke += new WinNativeMethodsForJs.EditFileInDropBoxInvokeHandler(OnEditFileInDropBox);
            // The bridge events are attached here, after ReadLocalSettings has created
            // objLocalSettingsManage, which OnCurrentUsersPasswordChanged uses. The object is
            // registered below with isAsync true, so page calls may reach these handlers off the
            // UI thread; that is why they marshal with BeginInvoke.
            objWinNativeMethodsForJs.DownloadFileFromDropBoxInvoke += new WinNativeMethodsForJs.DownloadFileFromDropBoxInvokeHandler(OnDownloadFileFromDropBox);
            objWinNativeMethodsForJs.ChangeCurrentUserPasswordInvoke += new WinNativeMethodsForJs.ChangeCurrentUserPasswordInvokeHandler(OnCurrentUsersPasswordChanged);
            objWinNativeMethodsForJs.SetDropBoxTokenInvoke += new WinNativeMethodsForJs.SetDropBoxTokenInvokeHandler(OnSetDropBoxTokenInvoke);
            objWinNativeMethodsForJs.ExternalSyncSystemInvoke += new WinNativeMethodsForJs.InvokeExternalSyncSystemHandler(OnInvokeExternalSyncSystem);

            log.Debug("CompanyMobileWorkerGUID="+ _CompanyMobileWorkerGUID);

            if (string.IsNullOrEmpty(CustomInitialPage))
            {
                log.Debug("MobileWorkerWebUrlLogin=" + conf_MobileWorkerWebUrlLogin);

                // With no name and no password, the login page is filled but not submitted, and
                // HandleAutoLoginToMww captures what the user types instead.
                if (this.UserName.Trim() == "" && this.UserPassword.Trim() == "")
                {
                    //Don't do autologin
                    conf_DoAutoLoginInLoginWebForm = false;
                }

                //Create web_view object with login page as initial page
                web_view = new ChromiumWebBrowser(conf_MobileWorkerWebUrlLogin);
            }
            else
            {
                // A custom initial page skips the no-credentials check above; a login page reached
                // later still goes through Web_view_LoadingStateChanged.
                log.Debug("this.CustomInitialPage=" + this.CustomInitialPage);

                //Create web_view object with initial page provided as input parameter
                web_view = new ChromiumWebBrowser(this.CustomInitialPage);
            }

            // Handle opening files, PDF, images etc. in external system default apps
            MyRequestHandler myRequestHandler = new MyRequestHandler();
            // MyRequestHandler gets the form through parentForm.
            myRequestHandler.parentForm = this;
            web_view.RequestHandler = myRequestHandler;

            // Allow communication between web_view (JavaScript) and local machine (.NET)
            web_view.JavascriptObjectRepository.Register("WrapperMethodsForJs", objWinNativeMethodsForJs, isAsync: true, options: BindingOptions.DefaultBinder);

            // Siden web_view er av typen Control, kan våre egendefinerte kontroller plasseres på toppen av andre kontroller.
            web_view.Dock = DockStyle.Fill;
            web_view.Visible = true;

            web_view.AllowDrop = true;

            //Set web view callback event handler methods
            web_view.LoadingStateChanged += Web_view_LoadingStateChanged;
            // LoadingStateChanged drives autologin, selection and preloader hiding; ConsoleMessage
            // only logs.
            web_view.ConsoleMessage += WebView_ConsoleMessage;

            this.Controls.Add(web_view);

            log.Info("InitializeForm() completed.");
        }

        /// <summary>
        /// Fills blank credentials from the local settings store, looked up by ExternalSystemId,
        /// company GUID and CompanyNo.
        /// </summary>
        private void ReadLocalSettings()
        {
            //Get current user preferences from local store file
            objLocalSettingsManage = new LocalSettingsManage();
                        
            //If user logged in using connection string, and only this connection string is saved (settings would be indistinguishable by comparing CompanyNo only) no need for GetUsersStoredCredentialsFromLocalDisk() method to be invoked,
            //because user credentials are alredy part of the connection string input parameter.
            //So this._UserName = "" and this._UserPassword = "" is understood as such situation.
            if (string.IsNullOrEmpty(_CompanyMobileWorkerGUID) && !string.IsNullOrEmpty(_CompanyNo))
            {
                // The GUID is resolved first because it is part of the lookup for the user name
                // and password below. When the lookup reports more than one match, the value is
                // cleared instead of picking one.
                _CompanyMobileWorkerGUID = objLocalSettingsManage.GetSettingProperty("MwCompanyRequestKey", this.ExternalSystemId.ToString(), "", this.CompanyNo);
                if (objLocalSettingsManage.GetSettingPropertyLastOptionsAmount > 1)
                {
                    _CompanyMobileWorkerGUID = string.Empty;
                }
            }

            // A name or password already set by the caller is kept; only blank ones are read from
            // disk, and each is cleared when its lookup matches more than one entry.
            if (this.UserName.Trim() == "")
            {
                this.UserName = objLocalSettingsManage.GetSettingProperty("MwUserName", this.ExternalSystemId.ToString(), _CompanyMobileWorkerGUID, this.CompanyNo);

                if (objLocalSettingsManage.GetSettingPropertyLastOptionsAmount > 1)
                {
                    //Too many options =>
                    this.UserName = "";
                }
            }

            if (this.UserPassword.Trim() == "")
            {
                this.UserPassword = objLocalSettingsManage.GetSettingProperty("MwUserPassword", this.ExternalSystemId.ToString(), _CompanyMobileWorkerGUID, this.CompanyNo);
                if (objLocalSettingsManage.GetSettingPropertyLastOptionsAmount > 1)
                {
                    //Too many options =>
                    this.UserPassword = "";
                }
                
                log.Debug("this.UserPassword=****" + "\nthis.ExternalSystemId=" + this.ExternalSystemId.ToString() + "\nthis._CompanyMobileWorkerGUID=" + _CompanyMobileWorkerGUID + "\nthis.CompanyNo=" + this.CompanyNo);
            }
        }

        /// <summary>
        /// Only stores the number; the next completed page load applies it.
        /// </summary>
        public void SetProjectFromOrder(int projectNr)
        {
            this._projectFromOrderINT = projectNr;
            this._projectFromOrder = projectNr.ToString();
        }

        /// <summary>
        /// Stores the project and, when a company GUID is known, selects it in the page. Example:
        /// CompanyNo "12", project 345 and ExternalSystemId 2 give Main.setProject(0,'12:345',2);.
        /// </summary>
        public void SetProject(int inProjectNo, string inProjectName)
        {
            log.Debug("New project: " + inProjectNo.ToString() + " - " + inProjectName);
                        
            this.ProjectNo = inProjectNo.ToString();
            this.ProjectName = inProjectName;

            //Show project
            if (string.IsNullOrEmpty(_CompanyMobileWorkerGUID))
            {
                return;
            }

            // CompanyNo and ProjectNo are escaped because they sit inside a single-quoted script
            // string.
            string js = "Main.setProject(0,'" + JsStringEscape(CompanyNo) + ":" + JsStringEscape(ProjectNo) + "'," + ExternalSystemId.ToString() + ");";

            web_view.ExecuteScriptAsync(js);
            log.Debug("Executed js: " + js);

        }

        /// <summary>
        /// Accepts the number as text; text that is not an Int32, such as "12a", is only logged and
        /// nothing is stored.
        /// </summary>
        public void SetProject(string inProjectNo, string inProjectName)
        {
            try
			{
				int projectNr;

				if (Int32.TryParse(inProjectNo, out projectNr))
				{
					SetProject(projectNr, inProjectName);
				}
				else
				{
                    log.Error("SetProject(string inProjectNo, string inProjectName) failed int.TryParse(inProjectNo, out projectNr)");
				}
            }
			catch (Exception e)
			{
				log.Error("SetProject(string inProjectNo, string inProjectName) failed with exeption: " + e.Message);
			}
        }
        /// <summary>
        /// Sends the stored order to the page. Example: CompanyNo "12", order 77 and
        /// ExternalSystemId 2 give Main.setOrder(0,'12:77',2);. Unlike SetProject, it does not
        /// check the company GUID.
        /// </summary>
        public void SetOrder()
        {
            string js = "Main.setOrder(0,'" + JsStringEscape(CompanyNo) + ":" + JsStringEscape(this._OrderNr) + "'," + ExternalSystemId.ToString() + ");";

            web_view.ExecuteScriptAsync(js);
            log.Debug("Executed js: " + js);
        }

        /// <summary>
        /// Only stores the number; Web_view_LoadingStateChanged sends it through SetOrder() when a
        /// page finishes loading.
        /// </summary>
        public void SetOrder(int orderNr)
        {
            this._OrderNrINT = orderNr;
            this._OrderNr = orderNr.ToString();
        }

        /// <summary>
        /// Called by the page after a password change. The new pair replaces the properties and is
        /// written to disk at once, without waiting for the dashboard check in SaveLoginInfo.
        /// </summary>
        private void OnCurrentUsersPasswordChanged(string inNewUserName, string inNewPassword)
        {
            this.UserName = inNewUserName;
            this.UserPassword = inNewPassword;

            log.Debug("Updated UserName and UserPassword properties: UserName=" + this.UserName + "; UserPassword=****");

            //Save this credentials to local disk (wont be changed if no difference)
            objLocalSettingsManage.SaveNewLoginInformationToLocalDisk(this.UserName, this.UserPassword, this.ExternalSystemId.ToString(), _CompanyMobileWorkerGUID, this.CompanyNo);
        }

        private void OnInvokeExternalSyncSystem()
        {
            log.Debug("Method OnInvokeExternalSyncSystem() invoked.");

            // With no subscriber the event field is null, and invoking it would throw.
            if (StartSyncInvoke != null)
            {
                log.Debug("StartSyncInvoke() EventArgs fired.");
                StartSyncInvoke();
            }
        }
       
        //CEF part start

        private void InitializeCEF()
        {
            // Cef.Initialize may run only once per process, so a second MainForm skips it.
            if (Cef.IsInitialized)
            {
                return;
            }

            //Initialize CefSharp
            CefSettings CefSharpSettings = new CefSettings();

            string CefCachePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                + "\\" + Properties.Settings.Default.MobileWorkerClientAppDirInUserDataFolder
                + "\\CefSharp" + "\\Cache";

            // Legacy binding makes objects registered through JavascriptObjectRepository available
            // to page script without an explicit bind call from the page; it is set before any
            // browser exists.
            CefSharp.CefSharpSettings.LegacyJavascriptBindingEnabled = true;

            if (!Directory.Exists(CefCachePath))
            {
                Directory.CreateDirectory(CefCachePath);
            }

            CefSharpSettings.CachePath = CefCachePath;

            log.Debug("Set CefCachePath to: " + CefCachePath);

            Cef.Initialize(CefSharpSettings);
        }

        /// <summary>
        /// Runs for every navigation in the browser, including a return to the login page after a
        /// rejected login.
        /// </summary>
        private void Web_view_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            //Raised when loading starts and when it ends: act only once the page is loaded
            if (e.IsLoading)
            {
                return;
            }

            //Web view control loaded
            this._WebViewLoadCompleted = true;
            // MainFrame.Url is the address actually loaded, which can differ after redirects from
            // the one the browser was created with.
            string currUrl = e.Browser.MainFrame.Url;

            log.Debug(currUrl + " loading completed.");

            //Pre-select order or project
            if (this._OrderNr != "")
            {
                // Only one selection is applied per load. An order takes precedence over a project
                // from an order, which takes precedence over ProjectNo on the dispatcher page.
                // Nothing in this class clears _OrderNr or _projectFromOrder, so the chosen one is
                // sent again on every later load.
                this.SetOrder();
            }
            else if (this._projectFromOrder != "")
            {
                this.SetProject(this._projectFromOrderINT, "");
            }
            else if (currUrl.Contains("Assignments/Dispatcher") && !String.IsNullOrEmpty(ProjectNo))
            {
                this.SetProject(ProjectNo, ProjectName);
            }

            //Should I hide preloader?
            bool currHidePreloader = true;
            
            //Check if initial web_view propery Url contain login address
            if (currUrl.Contains("/Account/Login"))
            {
                //Do autologin into MWW using stored creds if property conf_DoAutoLoginInLoginWebForm==true
                if (this.conf_DoAutoLoginInLoginWebForm)
                {
                    //Don't hid preloader since we are doing autologin
                    currHidePreloader = false;

                    // Both branches call HandleAutoLoginToMww; the flag only decides whether the
                    // loader stays up while the form is submitted. With the flag false, the script
                    // fills the form without submitting it and the typed values are captured.
                    HandleAutoLoginToMww();
                }
                else
                {
                    //Let user write creds manually, but remember to store creds after logged in
                    HandleAutoLoginToMww();
                }
            }

            //Check if web_view Url is the dashboard address
            if (currUrl.EndsWith(".mwwebapp.example/Dashboard"))
            {
                // Reaching the dashboard is taken as a successful login, so this is the point
                // where captured credentials are written.
                SaveLoginInfo();
            }

            //Hide preloader
            if (currHidePreloader)
            {
                // After an autologin submit the loader stays visible; the next completed load,
                // with the flag now false, hides it.
                PreloaderHide();
            }
        }

        /// <summary>
        /// Copies page console output into the log at Info level, together with its source line
        /// number.
        /// </summary>
        private void WebView_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            log.Info(e.Line.ToString() + " " + e.Message);
        }

        public void WebView_DragOver(object sender, DragEventArgs e)
        {
            log.Debug("WebView_DragOver");
        }

        public void WebView_DoubleClick(object sender, EventArgs e)
        {
            log.Debug("WebView_DoubleClick");
        }

        private void MainForm_DragLeave(object sender, EventArgs e)
        {
            log.Debug("TestForm_DragLeave");
        }

        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
            log.Debug("TestForm_DragLeave");
        }

        //CEF part end

        private void MainForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            log.Debug("TestForm_DragLeave");
        }

        //Positioning main form related methods
        void MainForm_Resize(object sender, EventArgs e)
        {
            // Keeps the loader label centred as the form resizes.
            SetValidProgressTextPosition();
        }
        /// <summary>
        /// Shows the waiting dialog while edits are still running, for callers that want to warn
        /// before closing.
        /// </summary>
        public void MainForm_CheckOrAllTasksFinished()
        {
            MainForm_CheckOrAllTasksFinished(true, false);
        }
        /// <summary>
        /// showFormIfNeed only matters while tasks remain, and closeFormIfNeed only once the list
        /// is empty. Example: after the last upload, (false, true) finds zero tasks and closes the
        /// dialog if it is open.
        /// </summary>
        public void MainForm_CheckOrAllTasksFinished(bool showFormIfNeed, bool closeFormIfNeed)
        {
            log.Debug("MainForm_CheckOrAllTasksFinished(" + showFormIfNeed.ToString() + "," + closeFormIfNeed.ToString() + ")");

            //Check for all files uploaded before app closing!
            bool currAllTasksDone = true;

            string currInProgressTasks = "";

            if (listFileForManageInfo.Count() > 0)
            {
                //Not finished, some tasks are in progress
                currAllTasksDone = false;
            }

            log.Debug("currAllTasksDone="+ currAllTasksDone.ToString() +"; listFileForManageInfo.Count()=" + listFileForManageInfo.Count().ToString());

            if (!currAllTasksDone)
            {
                if (showFormIfNeed)
                {
                    log.Debug("showFormIfNeed=" + showFormIfNeed.ToString());

                    // Each task yields up to two lines. One at download 100 and upload 30 produces
                    // only "Document a.pdf upload is in progress. 30 %".
                    foreach (FileForManageInfo objFileForManageInfo in listFileForManageInfo)
                    {
                        if (objFileForManageInfo.FileUploadPercent < 100)
                        {
                            currInProgressTasks += "Document " + objFileForManageInfo.FileToEditName + " upload is in progress. " + objFileForManageInfo.FileUploadPercent.ToString() + " %\r\n";
                        }

                        if (objFileForManageInfo.FileDownloadPercent < 100)
                        {
                            currInProgressTasks += "Document " + objFileForManageInfo.FileToEditName + " download is in progress. " + objFileForManageInfo.FileDownloadPercent.ToString() + " %\r\n";
                        }
                    }

                    objSomeTasksInProgressForm.UpdateProgressText(currInProgressTasks);
                    if (!objSomeTasksInProgressForm.Visible)
                    {
                        // ShowDialog is modal and returns only when the dialog closes, which
                        // includes the upload handler closing it; the Visible check prevents a
                        // second modal call while the dialog is up.
                        objSomeTasksInProgressForm.ShowDialog(this);
                    }
                }
            }
            else
            {
                if (closeFormIfNeed)
                {
                    //Ok to close
                    if (objSomeTasksInProgressForm.Visible)
                    {
                        objSomeTasksInProgressForm.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Returns the folder the user picks, or the temp folder when the dialog is cancelled or
        /// gives an empty path.
        /// </summary>
        public string GetPathToStoreFile()
        {
            FolderBrowserDialog saveFileDialog = new FolderBrowserDialog();
            if (saveFileDialog.ShowDialog() == DialogResult.OK && !string.IsNullOrEmpty(saveFileDialog.SelectedPath))
            {
                return saveFileDialog.SelectedPath;
            }
            else
            {
                return Path.GetTempPath();
            }
        }

        // Preloader methods
        private void PreloaderShow()
        {
            this.labelProgressText.Visible = true;
        }
        /// <summary>
        /// Uses synchronous Invoke, so the label is hidden before the call returns on any thread.
        /// </summary>
        private void PreloaderHide()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(PreloaderHide));
                return;
            }
            this.labelProgressText.Visible = false;
        }
        /// <summary>
        /// Shows the loader only for values from 0 to 100; the percent itself is not displayed.
        /// </summary>
        private void PreloaderPercentage(int inPercent)
        {
            if (inPercent >= 0 && inPercent <= 100)
            {
                PreloaderShow();
            }
        }
        private void PreloaderText(string inString)
        {
            PreloaderShow();
        }
        /// <summary>
        /// Half the form size plus the corrections, using integer division. Example: Height 499 and
        /// Width 1189 give Top 499 - 249 - 20 = 230 and Left 1189 - 594 - 116 = 479.
        /// </summary>
        private void SetValidProgressTextPosition()
        {
            this.labelProgressText.Top = (this.Height - (this.Height / 2)) + conf_ProgressTextTopCorrection;
            this.labelProgressText.Left = (this.Width - (this.Width / 2)) + conf_ProgressTextLeftCorrection;
        }

        /// <summary>
        /// Builds one jQuery script that runs when the login page's document is ready and fills the
        /// form from the stored properties.
        /// </summary>
        private void HandleAutoLoginToMww()
        {
            log.Debug("HandleLoginToMww() invoked.");

            string currJsScript = "";

            // Values go inside double-quoted script strings, so JsStringEscape stops quotes and
            // backslashes in a name or password from ending the string.
            currJsScript += @"$(document).ready(function(){";

            //Input user name autoLogin
            currJsScript += @"$('#Username').val(""" + JsStringEscape(this.UserName) + @""");";

            // The password is filled in only in autologin mode; in manual mode the user types it.
            if (conf_DoAutoLoginInLoginWebForm)
            {
                //Input user password autoLogin
                currJsScript += @"$('#Password').val(""" + JsStringEscape(this.UserPassword) + @""");";
            }

            //Input external system id autoLogin
            currJsScript += @"$('#ExternalSystemId').val(""" + this.ExternalSystemId.ToString() + @""");";

            // A known company GUID is put in the form, so the server logs into that company.
            if (!String.IsNullOrEmpty(_CompanyMobileWorkerGUID))
            {
                //Input CompanyGuid autoLogin - use connection string or invite link of already present CompanyGuid in local storage 
                //to be passed to server and server to handle logging in to the specified CompanyGuid (company_mobile_worker_guid)
                currJsScript += @"$('#CompanyGuid').val(""" + JsStringEscape(CompanyMobileWorkerGUID) + @""");";
            }

            //Login using stored Mobile Worker user account credentials
            if (conf_DoAutoLoginInLoginWebForm)
            {
                currJsScript += @"$(""form:first"").submit();";
            }

            currJsScript += @"});";

            // Get creds from web page if local file error OR local file not found
            if (!conf_DoAutoLoginInLoginWebForm)
            {
                // Start
                if ((string.IsNullOrWhiteSpace(UserName) && string.IsNullOrWhiteSpace(UserPassword)) || conf_SaveLoginInfoToLocalStorage)
                {
                    // Username, as typed when the login form is submitted
                    var scriptUser = "return new Promise(function(resolve)\r\n{" +
                                     "\r\n    $('form:first').submit(function() { resolve($('#Username').val()); });\r\n});\r\n";
                    // In manual mode, and only when nothing is stored or capture was turned on by
                    // an earlier visit, two promise scripts wait for the form's submit and return
                    // the typed name and password. The continuations copy non-blank results into
                    // the properties, and turning capture on afterwards lets SaveLoginInfo store
                    // them when the dashboard loads.
                    web_view.EvaluateScriptAsPromiseAsync(scriptUser).ContinueWith(x =>
                    {
                        // x.Result does not block, because the continuation runs only after the
                        // task has completed; the promise settles only when the user submits the
                        // form.
                        var response = x.Result;

                        if (response.Success && !String.IsNullOrWhiteSpace((string)response.Result))
                        {
                            UserName = (string)response.Result;
                        }
                    });
                    // Password, as typed when the login form is submitted
                    var scriptPass = "return new Promise(function(resolve)\r\n{" +
                                     "\r\n    $('form:first').submit(function() { resolve($('#Password').val()); });\r\n});\r\n";
                    web_view.EvaluateScriptAsPromiseAsync(scriptPass).ContinueWith(x =>
                    {
                        var response = x.Result;

                        if (response.Success && !String.IsNullOrWhiteSpace((string)response.Result))
                        {
                            UserPassword = (string)response.Result;
                        }
                    });
                    // End
                    conf_SaveLoginInfoToLocalStorage = true;
                }
            }

            // The escaped password is replaced with **** in the logged script; an empty password
            // leaves nothing to hide, so the script is logged as it is.
            log.Debug("JavaScript to execute:\n" + (string.IsNullOrEmpty(this.UserPassword) ? currJsScript : currJsScript.Replace(JsStringEscape(this.UserPassword), "****")));
            web_view.ExecuteScriptAsync(currJsScript);

            // Clearing the flag puts any later visit to the login page in manual mode, so rejected
            // stored credentials are not submitted over and over.
            conf_DoAutoLoginInLoginWebForm = false;
        }

        private static string JsStringEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\'': sb.Append("\\'"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default:
                        // Control characters, the HTML-sensitive characters < > &, and U+2028 and
                        // U+2029 (which JavaScript treats as line breaks) are written as
                        // four-digit hex escapes.
                        if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                        {
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes credentials only while capture is on and both the name and the password are
        /// non-blank after trimming.
        /// </summary>
        private void SaveLoginInfo()
        {
            log.Debug("SaveLoginInfo() invoked.");

            log.Debug("conf_SaveLoginInfoToLocalStorage="+ conf_SaveLoginInfoToLocalStorage.ToString());
            log.Debug("this.UserName.Trim()=" + this.UserName.Trim());
            // Only a mask is logged in place of the password.
            log.Debug("this.UserPassword.Trim()=****");


            if (conf_SaveLoginInfoToLocalStorage && this.UserName.Trim() != "" && this.UserPassword.Trim() != "")
            {
                //Save to file Mobile Worker username and password, external system id and company request key
                objLocalSettingsManage.SaveNewLoginInformationToLocalDisk(this.UserName, this.UserPassword, this.ExternalSystemId.ToString(), _CompanyMobileWorkerGUID, this.CompanyNo);
            }
        }

        //Window settings related methods start
        
        void LoadWindowSize()
        {
            // Restores saved bounds only when showDialog is set; a stored height or width of zero
            // or less leaves the designer size in place.
            if (!_showDialog)
            {
                return;
            }
            if (Properties.Settings.Default.WindowHeight > 0 && Properties.Settings.Default.WindowWidth > 0)
            {
                this.Top = Properties.Settings.Default.WindowTop;
                this.Left = Properties.Settings.Default.WindowLeft;
                this.Height = Properties.Settings.Default.WindowHeight;
                this.Width = Properties.Settings.Default.WindowWidth;
            }
        }
        public void SaveWindowSize()
        {
            // Nothing is saved before the first page has loaded.
            if (!_showDialog || !_WebViewLoadCompleted)
            {
                return;
            }
            // A minimized window reports off-screen coordinates, so bounds are not saved in that
            // state.
            if (WindowState != FormWindowState.Minimized)
            {
                Properties.Settings.Default.WindowTop = Top;
                Properties.Settings.Default.WindowLeft = Left;
                Properties.Settings.Default.WindowHeight = Height;
                Properties.Settings.Default.WindowWidth = Width;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Saves the window size and lets FilesManage react to the form closing.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveWindowSize();
            objFilesManage.OnMainFormClose();
        }
        /// <summary>
        /// Runs LoadWindowSize before the form is first shown.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            LoadWindowSize();
        }

        //Window settings related methods end

        protected override void Dispose(bool disposing)
        {
            // Releases the designer components; child controls in Controls, including the browser
            // and the list view, are disposed by base.Dispose.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a transparent, full-size label with the loader image serves as the
        /// preloader, and the form's load, closing, resize, drag and key press events are wired to
        /// the handlers above.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.labelProgressText = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // labelProgressText
            // 
            this.labelProgressText.BackColor = System.Drawing.Color.Transparent;
            this.labelProgressText.Dock = System.Windows.Forms.DockStyle.Fill;
            this.labelProgressText.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelProgressText.Image = global::MobileWorkerUniIntegration.Properties.Resources.uo_loader;
            this.labelProgressText.Location = new System.Drawing.Point(0, 0);
            this.labelProgressText.Name = "labelProgressText";
            this.labelProgressText.Size = new System.Drawing.Size(1189, 499);
            this.labelProgressText.TabIndex = 2;
            this.labelProgressText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // MainForm
            // 
            this.AllowDrop = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1189, 499);
            this.Controls.Add(this.labelProgressText);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Name = "MainForm";
            this.Text = "Mobile Worker";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
            this.DragLeave += new System.EventHandler(this.MainForm_DragLeave);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.MainForm_KeyPress);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.ResumeLayout(false);
        }
    }
}
