/*
 * Drives the WinForms client's MainForm and integration object without a user. Windows are created
 * with a company number and GUID, and the tests read the browser control's Address and
 * ExecutedScripts to see what the window sent to the page. Page commands are invoked on the object
 * bound as WrapperMethodsForJs, while the file manager's private in-progress list and service
 * client are reached by reflection, so the tests can raise service callbacks directly.
 * ClosingDialogs answers modal dialogs from a timer, because a modal dialog would otherwise block
 * the test. XDG_CONFIG_HOME points at a per-instance temp folder while a test runs.
 */
using CefSharp;
using CefSharp.WinForms;
using Fennotor.Connections.Uni;
using Fennotor.Sync.MWW.Global.Common;
using MobileWorkerUniIntegration;
using MobileWorkerUniIntegration.HelpClasses;
using MWUniIntegrationService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using SqlServerStandIn;
using Xunit;

namespace BackEnd.Tests.WinClient
{
    /// <summary>
    /// The WinForms client (MobileWorkerUniIntegration): what the window sends to the page, and the page's commands through the bound
    /// object. The browser stand-in records the scripts; the user's folders go to a temporary folder.
    /// </summary>
    public class WinClientTests : IDisposable
    {
        private readonly string appData = Path.Combine(Path.GetTempPath(), "winclient-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The previous value is kept so Dispose can restore it for the rest of the process.
        /// </summary>
        private readonly string savedAppData = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        private readonly List<Form> forms = new List<Form>();

        public WinClientTests()
        {
            // Under Mono the per-user application-data folder follows XDG_CONFIG_HOME, so saved
            // logins and file folders end up under appData.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        }

        public void Dispose()
        {
            // The windows are disposed before the variable is restored and the folder deleted.
            forms.ForEach(f => f.Dispose());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", savedAppData);
            try { Directory.Delete(appData, true); } catch (IOException) { }
        }

        private MainForm NewWindow(string companyNo = "77", string companyGuid = "guid-77")
        {
            // The company properties are set before InitializeForm runs, and the form is tracked
            // so Dispose releases it.
            var form = new MainForm { CompanyNo = companyNo, CompanyMobileWorkerGUID = companyGuid, ExternalSystemId = 1 };
            forms.Add(form);
            form.InitializeForm();
            return form;
        }

        /// <summary>
        /// Last takes the browser control added most recently to the form.
        /// </summary>
        private static ChromiumWebBrowser Page(Form form) => form.Controls.OfType<ChromiumWebBrowser>().Last();

        private static WinNativeMethodsForJs PageObject(Form form) =>
            (WinNativeMethodsForJs)Page(form).JavascriptObjectRepository.GetBoundObject("WrapperMethodsForJs");

        /// <summary>
        /// A wrong field name makes GetField return null, and the following GetValue call then
        /// throws.
        /// </summary>
        private static object Field(Type type, object owner, string name) =>
            type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>The window's file manager: the files it has in progress, and its file service client.</summary>
        private static List<FileForManageInfo> InProgress(MainForm form) =>
            (List<FileForManageInfo>)Field(typeof(FilesManage), Field(typeof(MainForm), form, "objFilesManage"), "FileForManageList");

        /// <summary>
        /// The file manager's service client, whose callback methods the tests call directly in
        /// place of the service.
        /// </summary>
        private static MWUniIntegrationServiceClient.MWUniIntegrationServiceClient Service(MainForm form) =>
            (MWUniIntegrationServiceClient.MWUniIntegrationServiceClient)Field(typeof(FilesManage), Field(typeof(MainForm), form, "objFilesManage"), "integrationService");

        /// <summary>
        /// Runs <paramref name="action"/> and answers each dialog it opens: a folder dialog picks <paramref name="folder"/>
        /// (through Mono's dialog form, whose field "owner" is the FolderBrowserDialog); message boxes are closed and
        /// their captions returned.
        /// </summary>
        private static List<string> ClosingDialogs(Action action, string folder = null)
        {
            var texts = new List<string>();
            // A WinForms timer ticks from the message loop, which keeps running inside a modal
            // dialog, so the ticks reach dialogs that the action leaves open.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // ToList copies the modal forms first, because closing one changes
                // Application.OpenForms during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // The ?. gives null for forms without an owner field, and those forms are
                    // treated as message boxes.
                    var owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog);
                    if (owner is FolderBrowserDialog folderDialog)
                    {
                        folderDialog.SelectedPath = folder;
                        // Setting DialogResult ends the folder dialog as if OK were pressed, and
                        // its caption is not recorded.
                        dialog.DialogResult = DialogResult.OK;
                        continue;
                    }
                    texts.Add(dialog.Text);
                    dialog.Close();
                }
            };
            timer.Start();
            // The timer is stopped and disposed even when the action throws, so no later tick
            // touches another test's forms.
            try { action(); } finally { timer.Stop(); timer.Dispose(); }
            return texts;
        }

        /// <summary>
        /// The ERP object `us` of a client whose Mobile Worker company and web app are set up; the MW API stand-in's
        /// store answers for another company (5, not 7), so a sync stops after its setup handler.
        /// </summary>
        private object Erp()
        {
            string folder = Directory.CreateDirectory(Path.Combine(appData, "erp")).FullName;
            string mwStore = Directory.CreateDirectory(Path.Combine(appData, "mw")).FullName;
            // The store's configuration reports company 5, while MSSettings below records company
            // ID 7.
            File.WriteAllText(Path.Combine(mwStore, "Configuration.json"), "{\"companyId\":5,\"externalSystemId\":1}");
            var sync = new StringWriter();
            // The sync settings are stored as XML-serialized MWWSyncConnectionInfo, and
            // CompanyMwwGUID holds the store folder as a file URI.
            new XmlSerializer(typeof(MWWSyncConnectionInfo)).Serialize(sync, new MWWSyncConnectionInfo
                { MobileWorkerWebSiteURL = "https://mw.example", CompanyMwwGUID = new Uri(mwStore).AbsoluteUri, ApiKey = "key-5" });
            // Data Source is the ERP folder and Initial Catalog is t, the database of the t..
            // tables written here.
            using (var connection = new SqlServerConnection("Data Source=" + folder + ";Initial Catalog=t"))
            {
                connection.Open();
                foreach (var row in new[] { ("MobileWorker_CompanyNumber", "77"), ("MobileWorker_CompanyGUID", "guid-77"), ("MobileWorker_CompanyID", "7") })
                    Execute(connection, "INSERT INTO t..MSSettings (SKey, SValue) VALUES (@1, @2)", row.Item1, row.Item2);
                Execute(connection, "INSERT INTO t..SyncSettings (SyncTypeRef, ConnectionInfo) VALUES (200, @1)", sync.ToString());
            }
            // The returned object is what the integration's us property takes, for client number
            // 1.
            return new UniConnectionInfo { DataSource = folder, ClientNo = 1 }.CreateUS();
        }

        private static void Execute(System.Data.Common.DbConnection connection, string sql, params object[] values)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                // Parameters are named @1, @2 and so on in the order of values, matching the
                // placeholders in the SQL.
                for (int i = 0; i < values.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@" + (i + 1);
                    parameter.Value = values[i];
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
            }
        }

        [Fact]
        public void SetCurrentSelectsTheProjectOfTheCompanyReadFromTheErp()
        {
            var integration = new MobileWorkerUniIntegration.MobileWorkerUniIntegration { us = Erp() };
            // Setup runs before CreateWindow, so the window is created with the company number 77
            // that Erp stored in MSSettings.
            integration.Setup();
            Form form = integration.CreateWindow();
            forms.Add(form);

            // SetCurrent(42) is expected to open the configured web site's login page and send
            // project 77:42 to the page.
            integration.SetCurrent(42);

            Assert.Equal("https://mw.example/Account/Login", Page(form).Address);
            Assert.Contains("Main.setProject(0,'77:42',1);", Page(form).ExecutedScripts);
        }

        [Fact]
        public void SyncCommandOfThePageRunsTheIntegrationsSync()
        {
            var integration = new MobileWorkerUniIntegration.MobileWorkerUniIntegration { us = Erp() };
            Form form = integration.CreateWindow();
            forms.Add(form);

            // The page's sync command returns without waiting for the sync.
            PageObject(form).InvokeExternalSyncSystem();

            // The test waits up to two minutes on the integration's Sync task before reading
            // MSLog.
            Assert.True(integration.Sync.Wait(TimeSpan.FromMinutes(2)));
            // us is reached through dynamic because Erp returns it as object, and exactly one
            // version line must have been logged.
            Assert.Equal(1, Convert.ToInt32(((dynamic)integration.us).db.GetSql(
                "SELECT COUNT(0) AS it FROM t..MSLog WHERE Message = 'Mobile Worker integration library version'", "it", 0)));
        }

        [Fact]
        public void SetOrderIsSentToThePageOnceItHasLoaded()
        {
            MainForm form = NewWindow();
            // SetOrder is called before any page has loaded.
            form.SetOrder(900);
            int sentAsLoadingStarts = -1;
            // Counts the executed scripts when loading starts. Zero at that point and exactly one
            // setOrder afterwards shows that the order was held back until the page had loaded.
            Page(form).LoadingStateChanged += (s, e) => { if (e.IsLoading) sentAsLoadingStarts = Page(form).ExecutedScripts.Count; };

            Page(form).Load("https://mwwebapp.example/Assignments/Dispatcher");

            Assert.Equal(0, sentAsLoadingStarts);
            Assert.Equal(new[] { "Main.setOrder(0,'77:900',1);" }, Page(form).ExecutedScripts);
        }

        [Fact]
        public void ChangedPasswordIsSavedAndUsedForAutoLoginAtNextStart()
        {
            MainForm first = NewWindow();
            // The password contains a double quote, which the login script must escape with a
            // backslash.
            PageObject(first).ChangeCurrentUserPassword("anna", "p\"w");

            // A second window acts as the next start, and loading the login page makes it run the
            // saved login as its last script.
            MainForm next = NewWindow();
            Page(next).Load("https://mwwebapp.example/Account/Login");

            string login = Page(next).ExecutedScripts.Last();
            Assert.Contains("$('#Username').val(\"anna\");", login);
            Assert.Contains("$('#Password').val(\"p\\\"w\");", login);
            Assert.Contains("$(\"form:first\").submit();", login);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void WithoutCompanyKeyTheOnlySavedLoginOfTheCompanyIsUsed(int savedLogins, bool autoLogin)
        {
            // Each saved login belongs to a different company GUID.
            for (int i = 1; i <= savedLogins; i++)
                PageObject(NewWindow(companyGuid: "guid-" + i)).ChangeCurrentUserPassword("user" + i, "pw" + i);

            // A window without a GUID fills in user, password and GUID and submits when exactly
            // one login is saved, and does none of these when there are two.
            MainForm next = NewWindow(companyGuid: "");
            Page(next).Load("https://mwwebapp.example/Account/Login");

            string login = Page(next).ExecutedScripts.Last();
            Assert.Equal(autoLogin, login.Contains("$('#Username').val(\"user1\");$('#Password').val(\"pw1\");"));
            Assert.Equal(autoLogin, login.Contains("$('#CompanyGuid').val(\"guid-1\");"));
            Assert.Equal(autoLogin, login.Contains("submit()"));
        }

        [Fact]
        public void EditFileUsesTheTokenAndLocalFolderAndIsRefusedWhileInProgress()
        {
            MainForm form = NewWindow();
            WinNativeMethodsForJs page = PageObject(form);
            // The token set through the page is copied onto the file handed to EditFileInDropBox.
            page.SetDropBoxToken("token-1");
            var file = new FileForManageInfo
            {
                RemoteFileToEdit = "/Projects/12 Hall/34 Roof/plan.docx", DropboxFileId = "id:1", StorageServer = "dropbox",
                FileMwProjectNumber = "12", FileMwOrderNumber = "34", CallbackFunction = "cb"
            };

            // Under Mono the named-pipe duplex link to the file service can't connect: the client shows its error box
            // ("Failed connect to integration service"), and the file stays in progress.
            List<string> dialogs = ClosingDialogs(() =>
            {
                page.EditFileInDropBox(file);
                // A second edit of the same DropboxFileId while the first is in progress is
                // expected to be refused without a box, so only the connect error box is recorded.
                page.EditFileInDropBox(new FileForManageInfo { RemoteFileToEdit = file.RemoteFileToEdit, DropboxFileId = "id:1" });
            });

            Assert.Equal("token-1", file.DropboxToken);
            Assert.Equal("plan.docx", file.FileToEditName);
            Assert.True(file.OpenForEdit);
            // The local path joins the Files folder, the storage server, the remote directory and
            // the file name, with backslashes on either side of the remote part.
            Assert.EndsWith("Files" + "\\" + "dropbox" + "/Projects/12 Hall/34 Roof" + "\\" + "plan.docx", file.LocalFileFullPath);
            Assert.True(Directory.Exists(file.LocalFilesRoot));
            Assert.Equal(new[] { "Error" }, dialogs);
        }

        [Fact]
        public void EditThatBeginsIsListedInProgressAndItsDownloadProgressShown()
        {
            MainForm form = NewWindow();
            var file = new FileForManageInfo { RemoteFileToEdit = "/Projects/12 Hall/plan.docx", DropboxFileId = "id:3", StorageServer = "dropbox", CallbackFunction = "cb" };
            ClosingDialogs(() => PageObject(form).EditFileInDropBox(file));

            // The file's row in the form's list view: column 1 holds the percentage, 2 a progress
            // bar, 3 the status text and 4 the remote path.
            var rows = ((EXListView)typeof(MainForm).GetField("objEXListView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Items;
            Assert.Equal(new[] { "0 %", "Opening file from dropbox", file.RemoteFileToEdit }, new[] { 1, 3, 4 }.Select(i => rows[0].SubItems[i].Text));

            // Under Mono the file service can't be reached: the file is taken into the list as a connected EditFile takes
            // it, and the service's progress comes through the file service client's callback.
            InProgress(form).Add(file);
            Service(form).FileDownloadProgressChanged(new FileManageArgs { DropboxFileId = "id:3", Percentage = 50 });

            // A progress callback for id:3 updates the percentage, the status text and the
            // progress bar to 50.
            Assert.Equal(new[] { "50 %", "Downloading..." }, new[] { 1, 3 }.Select(i => rows[0].SubItems[i].Text));
            Assert.Equal(50, ((ProgressBar)((EXControlListViewSubItem)rows[0].SubItems[2]).MyControl).Value);
            // The page's callback cb also receives the file id and the current progress.
            Assert.Contains("cb('002',{fileId:'id:3',currentProgress:50});", Page(form).ExecutedScripts);
        }

        [Fact]
        public void NewerRevisionIsRecordedOnlyOnceItsDownloadHasFinished()
        {
            MainForm form = NewWindow();
            string local = Path.Combine(Directory.CreateDirectory(appData).FullName, "plan.pdf");
            File.WriteAllText(local, "revision 1");
            // The file is open for edit and already has a local copy on disk before a newer
            // revision is announced.
            var file = new FileForManageInfo { RemoteFileToEdit = "/plan.pdf", DropboxFileId = "id:5", LocalFileFullPath = local, OpenForEdit = true };
            InProgress(form).Add(file);

            // Under Mono the download of the newer revision can't reach the file service (an error box).
            ClosingDialogs(() => Service(form).FileRevisionReceived(new FileManageArgs { DropboxFileId = "id:5", Revision = "rev-2" }));
            // While the newer revision's download is pending, the local revision is not yet rev-2.
            Assert.False(XmlSerializationMethods.CheckIfLocalRevisionSame(file, "rev-2"));

            ClosingDialogs(() => Service(form).FileDownloaded(new FileManageArgs { DropboxFileId = "id:5" }));
            // Only FileDownloaded for the same id records rev-2 as the local revision.
            Assert.True(XmlSerializationMethods.CheckIfLocalRevisionSame(file, "rev-2"));
        }

        // The file service reports an error, or the downloaded copy is missing when it is opened: the file is no longer in
        // progress, and the page's next edit of it is taken (under Mono, that edit ends at the client's connect error box).
        [Theory]
        [InlineData(nameof(MWUniIntegrationServiceClient.MWUniIntegrationServiceClient.ErrorFired))]
        [InlineData(nameof(MWUniIntegrationServiceClient.MWUniIntegrationServiceClient.FileDownloaded))]
        public void FileWhoseJobFailedIsNoLongerInProgress(string callback)
        {
            MainForm form = NewWindow();
            WinNativeMethodsForJs page = PageObject(form);
            var file = new FileForManageInfo { RemoteFileToEdit = "/Projects/12 Hall/plan.docx", DropboxFileId = "id:6", StorageServer = "dropbox" };
            // The first edit ends at the connect error box, so the file is added to the
            // in-progress list by hand.
            ClosingDialogs(() => page.EditFileInDropBox(file));
            InProgress(form).Add(file);

            List<string> dialogs = ClosingDialogs(() =>
            {
                // Both callbacks take a FileManageArgs, so the same reflective call serves
                // ErrorFired and FileDownloaded. Two boxes open, the last being the retried edit's
                // connect error.
                typeof(MWUniIntegrationServiceClient.MWUniIntegrationServiceClient).GetMethod(callback)
                    .Invoke(Service(form), new object[] { new FileManageArgs { DropboxFileId = "id:6", Error = "failed" } });
                page.EditFileInDropBox(file);
            });

            Assert.Empty(InProgress(form));
            Assert.Equal(2, dialogs.Count);
            Assert.Equal("Error", dialogs.Last());
        }

        [Fact]
        public void DownloadFileGoesToTheChosenFolder()
        {
            MainForm form = NewWindow();
            WinNativeMethodsForJs page = PageObject(form);
            page.SetDropBoxToken("token-2");
            var file = new FileForManageInfo { RemoteFileToEdit = "/Projects/12 Hall/price.pdf", DropboxFileId = "id:2", CallbackFunction = "cb" };

            // appData is the folder the dialog answers with.
            List<string> dialogs = ClosingDialogs(() => page.DownloadFileFromDropBox(file), appData);

            Assert.Equal("token-2", file.DropboxToken);
            // The chosen folder and the file name are joined with a backslash, the remote
            // directory keeps its forward slashes, and a download is not opened for edit.
            Assert.Equal(appData + "\\price.pdf", file.LocalFileFullPath);
            Assert.Equal("/Projects/12 Hall", file.RemoteFileDirectoryName);
            Assert.False(file.OpenForEdit);
            Assert.Equal(new[] { "Error" }, dialogs);
        }
    }
}
