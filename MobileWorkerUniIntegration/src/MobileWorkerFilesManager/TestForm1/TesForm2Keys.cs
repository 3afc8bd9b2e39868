/*
 * Shows a fixed folder in two embedded browser controls and watches the UI thread's keyboard
 * through a Win32 keyboard hook that the constructor installs and Dispose removes. On each key, the
 * hook makes sure an ExplorerListView exists. That wrapper is built around the shell folder view
 * window found inside webBrowserMain, and built again once that window is replaced (another folder
 * is shown). On a Delete key press, the hook joins the browser's local path with the selected item
 * name and sends an existing file to the recycle bin. The wrapper's list-view message events set
 * and clear a shared editing flag, which the hook checks before deleting. Debug messages are
 * appended to a daily log, and each write starts a sweep that deletes stale log files.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using Microsoft.VisualBasic.FileIO;
using SHDocVw;
using System.Threading;

namespace MobileWorkerFilesManager.TestForm1
{
    public class TesForm2Keys : Form
    {
        /// <summary>
        /// Kept in a field so the garbage collector does not collect the delegate while native code
        /// still holds it as the hook callback.
        /// </summary>
        private HookProc myCallbackDelegate = null;
        /// <summary>
        /// Handle of the installed hook; Dispose removes the hook with it.
        /// </summary>
        private IntPtr myHookHandle = IntPtr.Zero;
        /// <summary>
        /// Callback for EnumChildWindows: return nonzero to go on to the next window, zero to stop
        /// the enumeration.
        /// </summary>
        private delegate int EnumChildProc(IntPtr hwnd, IntPtr lParam);

		/// <summary>
		/// Hook ids for SetWindowsHookEx; the constructor passes WH_KEYBOARD together with a thread
		/// id, so the hook covers only this UI thread.
		/// </summary>
		public enum HookType : int
		{ WH_JOURNALRECORD = 0, WH_JOURNALPLAYBACK = 1, WH_KEYBOARD = 2,
		  WH_GETMESSAGE = 3, WH_CALLWNDPROC = 4, WH_CBT = 5,
		  WH_SYSMSGFILTER = 6, WH_MOUSE = 7, WH_HARDWARE = 8,
		  WH_DEBUG = 9, WH_SHELL = 10, WH_FOREGROUNDIDLE = 11, WH_CALLWNDPROCRET = 12,
		  WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14 }

		/// <summary>
		/// Signature Windows calls for each hooked keyboard event; for WH_KEYBOARD, wParam carries
		/// the virtual-key code.
		/// </summary>
		private delegate int HookProc(int code, IntPtr wParam, IntPtr lParam);


		[DllImport("user32.dll", EntryPoint = "SetWindowsHookEx")]
		private static extern IntPtr SetWindowsHookEx(HookType code, HookProc func, IntPtr hInstance, int threadID);
        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
		private static extern int CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", SetLastError = true)]
        static extern int EnumChildWindows(IntPtr hWndParent, EnumChildProc lpEnumFunc, IntPtr lParam);
        /// <summary>
        /// Unicode marshalling makes nMaxCount and the return value count characters, matching the
        /// StringBuilder capacity.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);



        /// <summary>
        /// Holds the daily log files; CleanOldLogsFiles removes any .log file in this folder, not
        /// only those written by SysDebugLog.
        /// </summary>
        string conf_ThisApplicationDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\MobileWorkerFilesManager";


        /// <summary>
        /// These setters discard the value and there is no getter, so assigning them has no effect
        /// on the form.
        /// </summary>
        public string CurrentTranslationFilesPath { set { } }
        public string CurrentLanguage { set { } }
        public string CompanyNavn { set { } }
        public string CompanyOrgNo { set { } }
        public string CompanyExternalId { set { } }
        public string CurrentProjectId { set { } }
        public string CurrentProjectName { set { } }
        public bool DebugMode { set { } }
        public string CurrentProjectMainCustomerNo { set { } }

        /// <summary>
        /// Reading always yields null; assigned values are dropped.
        /// </summary>
        public object us { get { return null; } set { } }

        public void PrepareForm()
        {
        }

        public void SetProjectsList(DataTable indtProjectsList)
        {
        }

        /// <summary>
        /// Always returns true. DoEvents first processes pending window messages, so other
        /// handlers, including the keyboard hook, can run before this returns.
        /// </summary>
        public bool CheckSave()
        {
            bool returnValg = true;

            Application.DoEvents();

            return returnValg;
        }

        /// <summary>
        /// Appends one timestamped line to today's log and then starts a new thread that deletes
        /// old logs; every exception inside is swallowed, so logging never throws to the caller.
        /// </summary>
        public void SysDebugLog(string MsgType, string Msg)
        {
            try
            {
                DateTime dt = DateTime.Now;


                // The "m" format used below prints MonthDayPattern, so these two providers turn
                // "m" into a full timestamp for each line and a year_month_day stamp for the file
                // name.
                var provider1 = new System.Globalization.DateTimeFormatInfo();
                var provider2 = new System.Globalization.DateTimeFormatInfo();
                provider1.MonthDayPattern = ("yyyy.MM.dd HH:mm:ss"); // Or whatever format you want.
                provider2.MonthDayPattern = ("yyyy_MM_dd"); // Or whatever format you want.

                // Gives one file per calendar day, named MobileWorkerFilesManager_ plus the stamp
                // in yyyy_MM_dd form plus .log.
                string indeks_fil = conf_ThisApplicationDataFolder + "\\MobileWorkerFilesManager_" + dt.ToString("m", provider2) + ".log";
                // Opening in Append mode creates the file if it is missing; if the folder is
                // missing, this throws and the line is silently lost.
                FileStream fs = new FileStream(indeks_fil, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Write);
                fs.Close();
                // ASCII encoding writes any non-ASCII character in MsgType or Msg as a question
                // mark.
                StreamWriter sw = new StreamWriter(indeks_fil, true, System.Text.Encoding.ASCII);
                // Lines end with a bare line feed, not CR LF.
                string tmpMelding = dt.ToString("m", provider1) + " " + MsgType + " " + Msg + "\n";
                sw.Write(tmpMelding);
                sw.Close();

                // Rydder opp i gamle logg-filer (eldre enn 3 dager):
                Thread thr = new Thread(new ThreadStart(delegate ()
                {
                    CleanOldLogsFiles();
                }));
                // A new thread is started per log call, after the write has finished; as a
                // foreground thread, it keeps the process alive until its sweep ends.
                thr.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes every .log file in the application data folder whose last access is more than
        /// three days ago; one try covers the whole loop, so an error on one file ends the sweep
        /// for the rest.
        /// </summary>
        private void CleanOldLogsFiles()
        {
            try
            {
                string[] FilesInDir = System.IO.Directory.GetFiles(conf_ThisApplicationDataFolder);

                System.IO.FileInfo FileInfoObject = null;
                foreach (string FileObject in FilesInDir)
                {
                    FileInfoObject = new System.IO.FileInfo(FileObject);
                    // Lower-casing first means .LOG and .Log files are matched as well.
                    if (FileInfoObject.Extension.ToLower() == ".log")
                    {
                        // Measured against last access, not last write. Example: a file read four
                        // days ago is deleted, while one read two days ago stays.
                        if (FileInfoObject.LastAccessTime < DateTime.Now.AddDays(-3))
                        {
                            FileInfoObject.Delete();
                        }
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Stores the COM interface of webBrowser1, not of webBrowserMain, in iWebBrowser_V1.
        /// </summary>
        public void ProjectChanged()
        {
            iWebBrowser_V1 = (SHDocVw.WebBrowser_V1)this.webBrowser1.ActiveXInstance;
        }


        private static void FileSystemWatcher_OnChanged(object source, FileSystemEventArgs e)
        {
            Console.WriteLine("File: " + e.FullPath + " " + e.ChangeType);
        }

        private static void FileSystemWatcher_Renamed(object source, RenamedEventArgs e)
        {
            // Shows that a file has been renamed.
            Console.WriteLine($"File: {e.OldFullPath} renamed to {e.FullPath}");
        }

        // Helper function:
        static bool RenameFile(string FilePath, string NewName)
        {
            try
            {
                Computer myComputer1 = new Computer();
                // The VisualBasic RenameFile takes a bare file name as NewName, not a path; any
                // failure makes the method return false instead of throwing.
                myComputer1.FileSystem.RenameFile(FilePath, NewName);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /*
         * Unngå popup når det klikkes på følgende typer link i et område i Mobileworkers nettleser (OTHERWindowNewLink=True):
         * - target=_blank (åpne i nytt vindu)
         * - target=_new (åpne i nytt vindu)
         * 
         * Løsning for det gjelder Mobileworkers-webkontroll:
         * - I VB: Sett Processed=true (Processed=True)
        */
        void Web_V1_NewWindow(string URL, int Flags, string TargetFrameName, ref object PostData, string Headers, ref bool Processed)
        {
            Processed = true;
        }


        private void webBrowser1_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
        }

        private void TesForm2Keys_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void TesForm2Keys_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        private void TesForm2Keys_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void splitContainer1_KeyDown(object sender, KeyEventArgs e)
        {
        }

        private void splitContainer1_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        /// <summary>
        /// The only key handler with a body: it appends a marker line to the text box on each key
        /// release over the split container.
        /// </summary>
        private void splitContainer1_KeyUp(object sender, KeyEventArgs e)
        {
            textBox1.Text += "splitContainer1_KeyUp\r\n";
        }

        private void HandlePreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
        }

        string conf_ForlderTobrowse = @"C:\Documents and Settings\user\My Documents\Dropbox\1 Standardprosjekt";

        /// <summary>
        /// InitializeComponent must run first, because it creates the browser controls used below.
        /// The designer-set portal Url is then replaced by navigating to the folder.
        /// </summary>
        public TesForm2Keys()
        {
            InitializeComponent();

            webBrowserMain.AllowWebBrowserDrop = true;
            webBrowserMain.IsWebBrowserContextMenuEnabled = true;
            webBrowserMain.WebBrowserShortcutsEnabled = true;
            webBrowserMain.ObjectForScripting = true;
            webBrowserMain.Navigate(conf_ForlderTobrowse);


            webBrowser2.Navigate(conf_ForlderTobrowse);


            myCallbackDelegate = new HookProc(MyCallbackFunction);
            // A thread-specific hook with a zero module handle: it receives keyboard messages only
            // for windows of this UI thread. The returned hook handle is kept for Dispose.
            myHookHandle = SetWindowsHookEx(HookType.WH_KEYBOARD, myCallbackDelegate, IntPtr.Zero, AppDomain.GetCurrentThreadId());
        }

        private void webBrowserMain_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            this.SysDebugLog("DEBUG", "webBrowserMain_Navigating");
            // Gives the hook a chance to find the shell view once the browser starts showing the
            // folder; while the wrapper's list view lives, this does nothing.
            Prepare_m_Explorer_Object();
        }

        private void webBrowserMain_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            this.SysDebugLog("DEBUG", "webBrowserMain_Navigated");
            Prepare_m_Explorer_Object();
        }

        /// <summary>
        /// Keyboard hook callback. It may run for every key message on the thread, so it must stay
        /// quick and always pass the event on.
        /// </summary>
        private int MyCallbackFunction(int code, IntPtr wParam, IntPtr lParam)
        {
            Keys key = ((Keys)wParam.ToInt32());
            // The folder currently shown (null before the first navigation has completed). The
            // selected name is joined to this path, so a folder C:\Work with "a.txt" selected gives
            // C:\Work\a.txt.
            String currPath = webBrowserMain.Url?.LocalPath;
            String currSelectedFile = "";
            String FullFilePath = "";

            Prepare_m_Explorer_Object();


            // Acts only on a key press (code HC_ACTION, transition bit 31 of lParam clear) when the
            // main browser shows a folder and has focus and the key code is Delete; every other
            // call, and a release or a peek (HC_NOREMOVE) of the key, falls straight through to
            // CallNextHookEx.
            if (code == HC_ACTION && (lParam.ToInt64() & 0x80000000) == 0 && currPath != null && webBrowserMain.Focused && key == Keys.Delete)
            {
                currSelectedFile = GetSelectedItem();
                if (currSelectedFile.Trim() != "")
                {
                    FullFilePath = currPath + "\\" + currSelectedFile;

                    // File.Exists is false for directories, so a selected folder is never deleted
                    // here.
                    if (File.Exists(FullFilePath))
                    {
                        this.SysDebugLog("DEBUG", "MyCallbackFunction: webBrowserMain.Focused=" + webBrowserMain.Focused.ToString() + "; currSelectedFile=" + currSelectedFile + "; conf_NowEditingFileFolderInFileExplr=" + conf_NowEditingFileFolderInFileExplr.ToString());
                        // The flag is true after the list view asked for its edit control, so
                        // Delete while renaming stays in the edit box instead of removing the
                        // file.
                        if (!conf_NowEditingFileFolderInFileExplr)
                        {
                            try
                            {
                                // AllDialogs shows the shell confirmation and progress UI. If the
                                // user cancels, VisualBasic throws OperationCanceledException,
                                // which the empty catch absorbs along with any other error.
                                FileSystem.DeleteFile(FullFilePath, UIOption.AllDialogs, RecycleOption.SendToRecycleBin);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            // Passing the event on lets the browser still handle the key itself.
            return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }


        /// <summary>
        /// EnumChildWindows visits all descendants, so this finds the shell view nested inside the
        /// browser. It records the first matching handle and returns 0 to stop the search.
        /// </summary>
        private int EnumChildren2(IntPtr hwnd, IntPtr lParam)
        {
            int ret = 1;
            // Room for exactly the class name plus its terminator; both the copied length and the
            // text must match below.
            StringBuilder sb = new StringBuilder(SHELLVIEW_CLASS.Length + 1);
            int cnt = GetClassName(hwnd, sb, sb.Capacity);
            if (cnt == SHELLVIEW_CLASS.Length && sb.ToString(0, cnt) == SHELLVIEW_CLASS)
            {
                m_ShellView = hwnd;
                ret = 0;
            }
            return ret;
        }

        private void Prepare_m_Explorer_Object()
        {
            // A wrapper whose list view was destroyed (the folder view is replaced when another
            // folder is shown) has a zero Handle, and is built again around the new one.
            if (m_Explorer == null || m_Explorer.Handle == IntPtr.Zero)
            {
                // Reset first, so that a handle left from an earlier search is not used.
                m_ShellView = IntPtr.Zero;
                EnumChildWindows(this.webBrowserMain.Handle, EnumChildren2, IntPtr.Zero);
                // No folder view yet: the wrapper is built on a later call.
                if (m_ShellView == IntPtr.Zero)
                {
                    return;
                }
                m_Explorer = new ExplorerListView(m_ShellView);
                m_Explorer.ItemExecuted += new EventHandler<ExecuteEventArgs>(
                    OnExplorerItemExecuted);
                m_Explorer.GotLvmMsg += new EventHandler<LvmMsgEventArgs>(
                    OnExplorerGotLvmMsg);
            }
        }

        /// <summary>
        /// Returns the wrapper's selected item name, or an empty string if no wrapper exists or
        /// nothing is selected; the hook treats blank as nothing selected.
        /// </summary>
        private String GetSelectedItem()
        {
            Prepare_m_Explorer_Object();

            if (m_Explorer == null)
            {
                return "";
            }
            else
            {
                return m_Explorer.GetSelectedItem() ?? "";
            }
        }

        private void OnExplorerItemExecuted(object sender, ExecuteEventArgs e)
        {
            this.SysDebugLog("DEBUG", "OnExplorerItemExecuted: " + e.SelectedItem);
        }

        /// <summary>
        /// Tracks rename state from the list-view message names the wrapper reports. Comparison is
        /// case-insensitive, and any other message name leaves the flag as it was.
        /// </summary>
        private void OnExplorerGotLvmMsg(object sender, LvmMsgEventArgs e)
        {
            if (e.SelectedItem.ToUpper() == "LVM_GETEDITCONTROL")
            {
                conf_NowEditingFileFolderInFileExplr = true;
            }
            // A selected-count query is taken as the end of editing, so Delete acts on files
            // again.
            if (e.SelectedItem.ToUpper() == "LVM_GETSELECTEDCOUNT")
            {
                conf_NowEditingFileFolderInFileExplr = false;
            }
            this.SysDebugLog("DEBUG", "OnExplorerGotLvmMsg: " + e.SelectedItem);
        }

        /// <summary>
        /// Window class of the shell folder view that EnumChildren2 looks for under the browser.
        /// </summary>
        private const string SHELLVIEW_CLASS = "SHELLDLL_DefView";
        private const int HC_ACTION = 0;
        private const int WM_COMMAND = 0x0111;
        private const int SHVIEW_REPORT = 0x7002;
        private const int LVN_BEGINLABELEDITA = -105;
        private const int LVN_BEGINLABELEDITW = -175;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_ACTIVATEAPP = 0x1c;
        private const int LVNI_SELECTED = 0x02;
        private const int LVM_DELETEITEM = 0x1008;
        private const int LVM_EDITLABELA = 0x1017;
        private const int LVM_EDITLABELW = 0x1076;
        private const int RENAMEITEM = 1;
        private const int WM_PARENTNOTIFY = 0x210;
        private const int WM_CAPTURECHANGED = 0x0215;
        private const int WM_SYSCOMMAND = 0x112;
        private const int WM_NCDESTROY = 0x82;
        private const int WM_ACTIVATE = 0x06;
        private const int WM_NCACTIVATE = 0x86;
        private const int WM_WINDOWPOSCHANGED = 0x47;
        private const int WM_WINDOWPOSCHANGING = 0x46;
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int WM_NCHITTEST = 0x84;
        private const int WM_NCMOUSEMOVE = 0xA0;
        private const int WM_CLOSE = 0x0010;
        private const int WM_GETMINMAXINFO = 0x24;
        private const int WM_NCCREATE = 0x0081;
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_SETTEXT = 0x00C;
        private const int WM_SETICON = 0x0080;
        private const int WM_GETTEXTLENGTH = 0x000E;
        private const int WM_GETTEXT = 0x000D;
        private const int WM_STYLECHANGING = 0x007C;
        private const int WM_STYLECHANGED = 0x007D;
        private const int WM_SHOWWINDOW = 0x0018;
        private const int WM_ERASEBKGND = 0x14;
        private const int WM_SIZE = 0x0005;
        private const int WM_MOVE = 0x0003;
        private const int WM_GETICON = 0x007F;
        private const int WM_MOUSEMOVE = 0x0200;
        private const int WM_MOUSELEAVE = 0x02A3;
        private const int WM_MOUSEACTIVATE = 0x0021;
        private const int WM_PAINT = 0x000F;
        private const int WM_NCPAINT = 0x0085;
        private const int WM_IME_SETCONTEXT = 0x0281;
        private const int WM_KILLFOCUS = 0x0008;
        private const int WM_SETFOCUS = 0x0007;
        private const int WM_IME_NOTIFY = 0x0282;
        private const int WM_SETCURSOR = 0x0020;
        private const int WM_MOUSEHOVER = 0x02A1;
        /// <summary>
        /// Base of the list-view message codes; for example, LVM_GETEDITCONTROL is 0x1000 + 24 =
        /// 0x1018.
        /// </summary>
        private const int LVM_FIRST = 0x1000;
        private const int LVM_SETITEMA = (LVM_FIRST + 6);
        private const int LVM_SETITEMW = (LVM_FIRST + 76);
        private const int LVM_FINDITEMA = (LVM_FIRST + 13);
        private const int LVM_FINDITEMW = (LVM_FIRST + 83);
        private const int LVM_GETITEMRECT = (LVM_FIRST + 14);
        private const int LVM_SETITEMPOSITION = (LVM_FIRST + 15);
        private const int LVM_GETITEMPOSITION = (LVM_FIRST + 16);
        private const int LVM_GETSTRINGWIDTHA = (LVM_FIRST + 17);
        private const int LVM_GETSTRINGWIDTHW = (LVM_FIRST + 87);
        private const int LVM_ENSUREVISIBLE = (LVM_FIRST + 19);
        private const int LVM_GETSELECTEDCOUNT = (LVM_FIRST + 50);
        private const int LVM_SETTOOLTIPS = (LVM_FIRST + 74);
        private const int LVM_GETTOOLTIPS = (LVM_FIRST + 78);
        private const int LVM_SETINFOTIP = (LVM_FIRST + 173);
        private const int LVM_HITTEST = (LVM_FIRST + 18);
        private const int LVM_GETEDITCONTROL = (LVM_FIRST + 24);
        private const int LVM_GETITEMW = (LVM_FIRST + 75);
        private const int LVM_GETITEMCOUNT = (LVM_FIRST + 4);
        private const int LVM_SETITEMSTATE = (LVM_FIRST + 43);
        private const int LVM_GETITEMSTATE = (LVM_FIRST + 44);
        private const int LVM_ISITEMVISIBLE = (LVM_FIRST + 182);
        private const int LVM_SETBKIMAGEW = (LVM_FIRST + 138);
        private const int LVM_GETTEXTBKCOLOR = (LVM_FIRST + 37);



        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Removes the keyboard hook, so no key reaches the callback of a disposed form; disposes
            // the designer container; base.Dispose then releases the form and its child controls.
            if (myHookHandle != IntPtr.Zero)
            {
                UnhookWindowsHookEx(myHookHandle);
                myHookHandle = IntPtr.Zero;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.webBrowser1 = new System.Windows.Forms.WebBrowser();
            this.webBrowserMain = new System.Windows.Forms.WebBrowser();
            this.webBrowser2 = new System.Windows.Forms.WebBrowser();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Top;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.textBox1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.webBrowserMain);
            this.splitContainer1.Size = new System.Drawing.Size(1067, 242);
            this.splitContainer1.SplitterDistance = 435;
            this.splitContainer1.TabIndex = 1;
            this.splitContainer1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.splitContainer1_KeyDown);
            this.splitContainer1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.splitContainer1_KeyPress);
            this.splitContainer1.KeyUp += new System.Windows.Forms.KeyEventHandler(this.splitContainer1_KeyUp);
            // 
            // textBox1
            // 
            this.textBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBox1.Location = new System.Drawing.Point(0, 0);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox1.Size = new System.Drawing.Size(435, 242);
            this.textBox1.TabIndex = 2;
            this.textBox1.Tag = "1";
            // 
            // webBrowser1
            // 
            this.webBrowser1.Location = new System.Drawing.Point(0, 248);
            this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser1.Name = "webBrowser1";
            this.webBrowser1.Size = new System.Drawing.Size(435, 273);
            this.webBrowser1.TabIndex = 3;
            // 
            // webBrowserMain
            // 
            this.webBrowserMain.AccessibleDescription = "webBrowserMain";
            this.webBrowserMain.AccessibleName = "webBrowserMain";
            this.webBrowserMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webBrowserMain.Location = new System.Drawing.Point(0, 0);
            this.webBrowserMain.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowserMain.Name = "webBrowserMain";
            this.webBrowserMain.Size = new System.Drawing.Size(628, 242);
            this.webBrowserMain.TabIndex = 0;
            this.webBrowserMain.Tag = "2";
            this.webBrowserMain.Url = new System.Uri("https://www.portal.example/?ID=1", System.UriKind.Absolute);
            this.webBrowserMain.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowserMain_Navigated);
            this.webBrowserMain.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowserMain_Navigating);
            this.webBrowserMain.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.webBrowser1_PreviewKeyDown);
            // 
            // webBrowser2
            // 
            this.webBrowser2.Location = new System.Drawing.Point(442, 248);
            this.webBrowser2.MinimumSize = new System.Drawing.Size(20, 20);
            this.webBrowser2.Name = "webBrowser2";
            this.webBrowser2.Size = new System.Drawing.Size(625, 273);
            this.webBrowser2.TabIndex = 4;
            // 
            // TesForm2Keys
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1067, 522);
            this.Controls.Add(this.webBrowser2);
            this.Controls.Add(this.webBrowser1);
            this.Controls.Add(this.splitContainer1);
            this.Name = "TesForm2Keys";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "TesForm2Keys";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TesForm2Keys_KeyDown);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.TesForm2Keys_KeyPress);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.TesForm2Keys_KeyUp);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.WebBrowser webBrowserMain;
        private System.Windows.Forms.WebBrowser webBrowser1;
        private System.Windows.Forms.WebBrowser webBrowser2;

        /// <summary>
        /// Set by ProjectChanged from webBrowser1.
        /// </summary>
        private SHDocVw.WebBrowser_V1 iWebBrowser_V1;

        // NY METODE PGA TESTING TIL FILUTFORSK BUGFIX:

        // The exoplorer object wrapping the current explorer window.
        private ExplorerListView m_Explorer;
        // The handle to the SHELLDLL_DefView window.
        private IntPtr m_ShellView;

        /// <summary>
        /// Starts false. OnExplorerGotLvmMsg sets it when the edit control is requested and clears
        /// it on a selected-count query; the hook reads it before deleting.
        /// </summary>
        bool conf_NowEditingFileFolderInFileExplr;

    }
}
