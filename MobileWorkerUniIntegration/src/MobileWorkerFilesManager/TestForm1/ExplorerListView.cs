/*
 * Subclasses the list-view child of a given shell view window, so every message the list view
 * receives passes through WndProc here before the list view's own window procedure. Nearly every
 * recognised message number is written by name to a daily log file through SysDebugLog, and
 * unrecognised numbers are logged in decimal and hex along with their wParam. A double-click,
 * LVM_DELETEITEM, LVM_GETEDITCONTROL and LVM_GETSELECTEDCOUNT are first raised as events. If a
 * handler sets Cancel, WndProc returns before base.WndProc, so the list view never processes that
 * message. The double-click event carries the selected item's text, which is read back from the
 * list view with LVM_GETNEXTITEM and LVM_GETITEMTEXTW.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using System.Windows.Forms;
using System.IO;


namespace MobileWorkerFilesManager.TestForm1
{
    internal class ExplorerListView : NativeWindow
    {

        #region Low-level

        /// <summary>
        /// Window class name that FindWindowEx looks for among the direct children of the shell
        /// view handle given to the constructor.
        /// </summary>
        private const string EXPLORER_LISTVIEW_CLASS = "SysListView32";

        /// <summary>
        /// RENAMEITEM, like the LVN_ codes further down, is compared directly against m.Msg in
        /// WndProc.
        /// </summary>
        private const int RENAMEITEM = 1;
        private const int WM_ACTIVATEAPP = 28;
        private const int LVN_BEGINLABELEDITA = -105;
        private const int LVN_BEGINLABELEDITW = -175;
        private const int WM_LBUTTONDBLCLK = 515;

        /// <summary>
        /// List-view messages are offsets from LVM_FIRST (0x1000 = 4096); for example
        /// LVM_GETNEXTITEM is 4096 + 12 = 4108.
        /// </summary>
        private const int LVM_GETNEXTITEM = 0x1000 + 12;
        private const int LVM_GETITEMTEXT = 0x1000 + 115;
        private const int LVNI_SELECTED = 0x0002;

        private const int LVM_DELETEITEM = 0x1000 + 8;
        private const int WM_COMMAND = 273;

        /// <summary>
        /// Has the same value as LVM_GETITEMTEXT (4096 + 115 = 4211), which is the message
        /// GetSelectedItem sends.
        /// </summary>
        private const int LVM_GETITEMTEXTW = (LVM_FIRST + 115);
        private const int LVM_GETITEMTEXTA = (LVM_FIRST + 45);

        private const int WM_PARENTNOTIFY = 528;
        private const int WM_CAPTURECHANGED = 533;
        private const int WM_SYSCOMMAND = 274;
        private const int WM_DESTROY = 2;
        private const int WM_NCDESTROY = 130;
        private const int WM_ACTIVATE = 6;
        private const int WM_NCACTIVATE = 134;
        private const int WM_WINDOWPOSCHANGED = 71;
        private const int WM_WINDOWPOSCHANGING = 70;
        private const int WM_NCLBUTTONDOWN = 161;
        private const int WM_NCHITTEST = 132;
        private const int WM_NCMOUSEMOVE = 160;
        private const int WM_CLOSE = 16;
        private const int WM_GETMINMAXINFO = 36;
        private const int WM_NCCREATE = 129;
        private const int WM_NCCALCSIZE = 131;

        /// <summary>
        /// Sets the text of a window.
        /// The WM_SETTEXT message sets the text of a window. The text, a null-terminated string, is pointed to by the lParam parameter.
        /// </summary>
        private const int WM_SETTEXT = 0xC;

        /// <summary>
        /// Associates a new large or small icon with a window. The system displays the large icon in the ALT+TAB dialog box, and the small icon in the window caption.
        /// </summary>
        private const int WM_SETICON = 0x80;
        private const int WM_GETTEXTLENGTH = 0xE;
        private const int WM_GETTEXT = 0xD;
        private const int WM_STYLECHANGING = 124;
        private const int WM_STYLECHANGED = 125;
        private const int WM_SHOWWINDOW = 24;
        private const int WM_ERASEBKGND = 20;
        private const int WM_SIZE = 5;
        private const int WM_MOVE = 3;
        private const int WM_GETICON = 127;
        private const int WM_MOUSEMOVE = 512;
        private const int WM_MOUSELEAVE = 675;
        private const int WM_MOUSEACTIVATE = 33;
        private const int WM_PAINT = 15;
        private const int WM_NCPAINT = 133;
        private const int WM_IME_SETCONTEXT = 641;
        private const int WM_KILLFOCUS = 8;
        private const int WM_SETFOCUS = 7;
        private const int WM_IME_NOTIFY = 642;
        private const int WM_SETCURSOR = 32;
        private const int WM_MOUSEHOVER = 673;
        private const int WM_KEYDOWN = 256;
        private const int WM_KEYUP = 257;
        private const int WM_LBUTTONDOWN = 513;
        private const int WM_TIMER = 275;
        private const int WM_NOTIFY = 78;


        private const int WM_CTLCOLOREDIT = 307;
        /// <summary>
        /// Equal to LVM_FIRST (4096), so the switch can list only one of the two names, because two
        /// case labels cannot share a value.
        /// </summary>
        private const int LVM_GETBKCOLOR = 4096;
        /// <summary>
        /// Same value as LVN_BEGINLABELEDITW, so only the W name appears as a case.
        /// </summary>
        private const int LVN_BEGINLABELEDIT = -175;
        private const int LVN_ITEMCHANGING = -100;
        private const int LVN_ITEMCHANGED = -101;
        private const int WM_USER = 1024;
        private const int OCM_BASE = 0x2000;
        /// <summary>
        /// Works out to 0x2000 + 78 = 8270.
        /// </summary>
        private const int OCM_NOTIFY = (OCM_BASE + WM_NOTIFY);
        private const int LVIF_STATE = 0x8;
        private const int LVIS_SELECTED = 0x2;
        private const int LVM_FIRST = 0x1000;
        private const int LVM_GETHEADER = (LVM_FIRST + 31);
        private const int LVN_FIRST = (0 - 100);


        /// <summary>
        /// LVM_EDITLABELW and LVM_EDITLABEL are both 4214 (LVM_FIRST + 118), while LVM_EDITLABELA
        /// is 4119 (LVM_FIRST + 23).
        /// </summary>
        private const int LVM_EDITLABELW = 4214;
        private const int LVM_EDITLABELA = 4119;
        private const int LVM_EDITLABEL = 4214;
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
        private const int LVM_GETEDITCONTROL = 0x1000 + 24;
        private const int LVM_GETITEMW = 0x1000 + 75;
        private const int LVM_GETITEMCOUNT = 0x1000 + 4;
        private const int LVM_SETITEMSTATE = 0x1000 + 43;
        private const int LVM_GETITEMSTATE = 0x1000 + 44;
        private const int LVM_ISITEMVISIBLE = 0x1000 + 182;
        /// <summary>
        /// Works out to 4096 + 138 = 4234.
        /// </summary>
        private const int LVM_SETBKIMAGEW = (4096 + 138);
        private const int LVM_GETTEXTBKCOLOR = 4096 + 37;
        private const int LVM_MAPINDEXTOID = 0x1000 + 180;
        #endregion

        #region External functions

        /// <summary>
        /// Because CharSet is Unicode, this binds to the wide-character SendMessage; wParam and
        /// lParam are passed through as raw pointer-sized values.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// With IntPtr.Zero as hwndChildAfter the search starts at the first child; a null window
        /// name matches any title. Only direct children are searched, and IntPtr.Zero is returned
        /// when nothing matches.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        #endregion

        #region Low-level structures

        #region LVITEM

        /// <summary>
        /// Mirrors the native wide-character LVITEM layout so it can be copied into unmanaged
        /// memory. Sequential layout keeps the declared field order, so the fields must not be
        /// reordered or removed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LVITEM
        {
            public int mask;
            public int iItem;
            public int iSubItem;
            public int state;
            public int stateMask;
            /// <summary>
            /// Points to an unmanaged buffer that receives the item text; cchTextMax gives that
            /// buffer's size in characters.
            /// </summary>
            public IntPtr pszText;
            public int cchTextMax;
            public int iImage;
            public IntPtr lParam;
            public int iIndent;
            public int iGroupId;
            /// <summary>
            /// Although private and never read, this field still takes up space in the layout and
            /// keeps the offsets of the fields after it correct.
            /// </summary>
            private int cColumns;
            public IntPtr puColumns;
            public IntPtr piColFmt;
            public int iGroup;
        }

        #endregion
        #endregion

        #region Public event / methods

        /// <summary>
        /// Occurs when an item is executed.
        /// </summary>
        public event EventHandler<ExecuteEventArgs> ItemExecuted;
        /// <summary>
        /// Raised with the message name for LVM_GETEDITCONTROL, LVM_GETSELECTEDCOUNT and
        /// LVM_DELETEITEM; a handler that sets Cancel stops the list view from processing that
        /// message.
        /// </summary>
        public event EventHandler<LvmMsgEventArgs> GotLvmMsg;


        /// <summary>
        /// Every case that ends in break falls through to base.WndProc, so the list view still
        /// handles the message; only the three event-raising paths can return early.
        /// </summary>
        protected override void WndProc(ref Message m)
        {


            switch (m.Msg)
            {
                case LVN_ITEMCHANGING:
                    SysDebugLog("MESSAGE_2", "LVN_ITEMCHANGING");
                    break;
                case LVN_ITEMCHANGED:
                    SysDebugLog("MESSAGE_2", "LVN_ITEMCHANGED");
                    break;
                case RENAMEITEM:
                    SysDebugLog("MESSAGE_2", "RENAMEITEM");
                    break;
                case WM_STYLECHANGING:
                    SysDebugLog("MESSAGE_2", "WM_STYLECHANGING");
                    break;
                case WM_STYLECHANGED:
                    SysDebugLog("MESSAGE_2", "WM_STYLECHANGED");
                    break;
                // WM_CTLCOLOREDIT, WM_SETCURSOR, WM_MOUSEMOVE, WM_PARENTNOTIFY, WM_KILLFOCUS and
                // WM_NCHITTEST break without logging, so they reach base.WndProc without writing
                // anything to the log.
                case WM_CTLCOLOREDIT:
                    break;

                case WM_USER:
                    SysDebugLog("MESSAGE_2", "WM_USER");
                    break;
                case OCM_BASE:
                    SysDebugLog("MESSAGE_2", "OCM_BASE");
                    break;
                case OCM_NOTIFY:
                    SysDebugLog("MESSAGE_2", "OCM_NOTIFY");
                    break;
                case WM_DESTROY:
                    SysDebugLog("MESSAGE_2", "WM_DESTROY");
                    break;
                case LVM_FIRST:
                    SysDebugLog("MESSAGE_2", "LVM_FIRST");
                    break;
                // These three setter messages share one empty case: they are neither logged nor
                // raised as events.
                case LVM_SETITEMA:
                case LVM_SETITEMW:
                case LVM_SETITEMSTATE:

                    break;

                case LVM_GETHEADER:
                    SysDebugLog("MESSAGE_2", "LVM_GETHEADER");
                    break;
                case LVM_GETITEMW:
                    SysDebugLog("MESSAGE_2", "LVM_GETITEMW");
                    break;
                case LVM_EDITLABELA:
                    SysDebugLog("MESSAGE_2", "LVM_EDITLABELA");
                    break;
                case LVM_EDITLABELW:
                    SysDebugLog("MESSAGE_2", "LVM_EDITLABELW");
                    break;
                case LVN_BEGINLABELEDITA:
                    SysDebugLog("MESSAGE_2", "LVN_BEGINLABELEDITA");
                    break;
                case LVN_BEGINLABELEDITW:
                    SysDebugLog("MESSAGE_2", "LVN_BEGINLABELEDITW");
                    break;
                case LVM_GETNEXTITEM:
                    SysDebugLog("MESSAGE_2", "LVM_GETNEXTITEM");
                    break;
                case WM_SETCURSOR: //32
                    break;
                case WM_MOUSEACTIVATE: //33
                    SysDebugLog("MESSAGE_2", "WM_MOUSEACTIVATE");
                    break;
                // When a GotLvmMsg handler cancels, WndProc returns without calling base.WndProc,
                // so the list view never handles the request and m.Result is left as it arrived.
                case LVM_GETEDITCONTROL:
                    if (OnLvmMessageOccurred("LVM_GETEDITCONTROL") == 1)
                    {
                        return;
                    }
                    break;
                // Handled in the same way as LVM_GETEDITCONTROL above, but this message is not
                // logged.
                case LVM_GETSELECTEDCOUNT:
                    if (OnLvmMessageOccurred("LVM_GETSELECTEDCOUNT") == 1)
                    {
                        return;
                    }
                    break;
                case LVM_GETTEXTBKCOLOR:
                    SysDebugLog("MESSAGE_2", "LVM_GETTEXTBKCOLOR");
                    break;
                case LVM_SETBKIMAGEW:
                    SysDebugLog("MESSAGE_2", "LVM_SETBKIMAGEW");
                    break;
                case LVM_ISITEMVISIBLE:
                    SysDebugLog("MESSAGE_2", "LVM_ISITEMVISIBLE");
                    break;
                case LVM_GETITEMSTATE:
                    SysDebugLog("MESSAGE_2", "LVM_GETITEMSTATE");
                    break;
                case LVM_GETITEMCOUNT:
                    SysDebugLog("MESSAGE_2", "LVM_GETITEMCOUNT");
                    break;
                case LVM_HITTEST:
                    SysDebugLog("MESSAGE_2", "LVM_HITTEST");
                    break;
                case LVM_SETINFOTIP:
                    SysDebugLog("MESSAGE_2", "LVM_SETINFOTIP");
                    break;
                case LVM_GETTOOLTIPS:
                    SysDebugLog("MESSAGE_2", "LVM_GETTOOLTIPS");
                    break;
                case LVM_SETTOOLTIPS:
                    SysDebugLog("MESSAGE_2", "LVM_SETTOOLTIPS");
                    break;
                case LVM_ENSUREVISIBLE:
                    SysDebugLog("MESSAGE_2", "LVM_ENSUREVISIBLE");
                    break;
                case LVM_GETSTRINGWIDTHA:
                    SysDebugLog("MESSAGE_2", "LVM_GETSTRINGWIDTHA");
                    break;
                case LVM_GETITEMPOSITION:
                    SysDebugLog("MESSAGE_2", "LVM_GETITEMPOSITION");
                    break;
                case LVM_SETITEMPOSITION:
                    SysDebugLog("MESSAGE_2", "LVM_SETITEMPOSITION");
                    break;
                case LVM_GETITEMRECT:
                    SysDebugLog("MESSAGE_2", "LVM_GETITEMRECT");
                    break;
                case LVM_FINDITEMA:
                    SysDebugLog("MESSAGE_2", "LVM_FINDITEMA");
                    break;
                case LVM_FINDITEMW:
                    SysDebugLog("MESSAGE_2", "LVM_FINDITEMW");
                    break;
                case WM_CAPTURECHANGED:
                    SysDebugLog("MESSAGE_2", "WM_CAPTURECHANGED");
                    break;
                case WM_SETICON: //128
                    SysDebugLog("MESSAGE_2", "WM_SETICON");
                    break;
                case WM_SETTEXT: //12
                    SysDebugLog("MESSAGE_2", "WM_SETTEXT");
                    break;
                case WM_GETTEXTLENGTH: //14
                    SysDebugLog("MESSAGE_2", "WM_GETTEXTLENGTH");
                    break;
                case WM_GETTEXT: //13
                    SysDebugLog("MESSAGE_2", "WM_GETTEXT");
                    break;

                case WM_SYSCOMMAND: //274
                    SysDebugLog("MESSAGE_2", "WM_SYSCOMMAND");
                    break;
                case WM_NCDESTROY: //130
                    SysDebugLog("MESSAGE_2", "WM_NCDESTROY");
                    break;
                case WM_SHOWWINDOW: //24

                    SysDebugLog("MESSAGE_2", "WM_SHOWWINDOW");
                    break;
                case WM_ERASEBKGND: //20

                    SysDebugLog("MESSAGE_2", "WM_ERASEBKGND");
                    break;
                case WM_SIZE: //5

                    SysDebugLog("MESSAGE_2", "WM_SIZE");
                    break;
                case WM_MOVE: //3
                    SysDebugLog("MESSAGE_2", "WM_MOVE");
                    break;
                case WM_GETICON: //127
                    SysDebugLog("MESSAGE_2", "WM_GETICON");
                    break;
                case WM_MOUSEMOVE: //512
                    break;
                case WM_MOUSELEAVE: //675
                    SysDebugLog("MESSAGE_2", "WM_MOUSELEAVE");
                    break;
                case WM_PARENTNOTIFY:
                    break;
                case WM_IME_SETCONTEXT:
                    SysDebugLog("MESSAGE_2", "WM_IME_SETCONTEXT");
                    break;
                case WM_IME_NOTIFY:
                    SysDebugLog("MESSAGE_2", "WM_IME_NOTIFY");
                    break;
                case WM_MOUSEHOVER:
                    SysDebugLog("MESSAGE_2", "WM_MOUSEHOVER");
                    break;
                case WM_KILLFOCUS: //8

                    break;
                case WM_SETFOCUS: //7

                    SysDebugLog("MESSAGE_2", "WM_SETFOCUS");
                    break;
                case WM_PAINT: //15
                    SysDebugLog("MESSAGE_2", "WM_PAINT");
                    break;
                case WM_NCPAINT: //133
                    SysDebugLog("MESSAGE_2", "WM_NCPAINT");
                    break;
                case WM_NCCALCSIZE: //131
                    SysDebugLog("MESSAGE_2", "WM_NCCALCSIZE");
                    break;
                case WM_NCCREATE: //129

                    SysDebugLog("MESSAGE_2", "WM_NCCREATE");
                    break;
                case WM_GETMINMAXINFO: //36
                    SysDebugLog("MESSAGE_2", "WM_GETMINMAXINFO");
                    break;
                case WM_CLOSE: //WM_CLOSE

                    SysDebugLog("MESSAGE_2", "WM_CLOSE");
                    break;
                case WM_NOTIFY: // 0x004E

                    SysDebugLog("MESSAGE_2", "WM_NOTIFY");
                    break;
                case WM_NCMOUSEMOVE:
                    SysDebugLog("MESSAGE_2", "WM_NCMOUSEMOVE");
                    break;
                case WM_NCLBUTTONDOWN://WM_NCLBUTTONDOWN:
                    SysDebugLog("MESSAGE_2", "WM_NCLBUTTONDOWN");
                    break;

                case WM_WINDOWPOSCHANGING:
                    SysDebugLog("MESSAGE_2", "WM_WINDOWPOSCHANGING");
                    break;
                case WM_WINDOWPOSCHANGED: //71
                    SysDebugLog("MESSAGE_2", "WM_WINDOWPOSCHANGED");
                    break;
                case WM_NCHITTEST://WM_NCHITTEST:
                    break;
                case WM_NCACTIVATE: //134
                    SysDebugLog("MESSAGE_2", "WM_NCACTIVATE");
                    break;
                case WM_ACTIVATE:
                    SysDebugLog("MESSAGE_2", "WM_ACTIVATE");
                    break;
                case WM_ACTIVATEAPP:
                    SysDebugLog("MESSAGE_2", "WM_ACTIVATEAPP");
                    break;
                case WM_COMMAND:
                    SysDebugLog("MESSAGE_2", "WM_COMMAND");
                    break;
                case WM_LBUTTONDOWN:
                    SysDebugLog("MESSAGE_2", "WM_LBUTTONDOWN");

                    break;
                case WM_TIMER:
                    SysDebugLog("MESSAGE_2", "WM_TIMER");
                    break;
                case WM_KEYUP:
                    SysDebugLog("MESSAGE_2", "WM_KEYUP");
                    break;
                case WM_KEYDOWN: //WM_KEYDOWN:
                    SysDebugLog("MESSAGE_2", "WM_KEYDOWN");
                    break;
                // The double-click is logged first and then reported through ItemExecuted with the
                // selected item's text; if the handler cancels, the list view never receives the
                // double-click.
                case WM_LBUTTONDBLCLK:

                    SysDebugLog("MESSAGE_2", "WM_LBUTTONDBLCLK");

                    if (OnItemExecution() == 1)
                    {
                        return;
                    }

                    break;
                case LVM_MAPINDEXTOID: //Maps an index in the list view's internal list to a unique identifier.
                    SysDebugLog("MESSAGE_2", "LVM_MAPINDEXTOID");
                    break;
                // The message is logged before the event is raised, so a delete that a handler
                // cancels still appears in the log.
                case LVM_DELETEITEM:
                    SysDebugLog("MESSAGE_2", "LVM_DELETEITEM");

                    if (OnLvmMessageOccurred("LVM_DELETEITEM") == 1)
                    {
                        return;
                    }
                    break;
                case LVM_GETITEMTEXTW:
                    SysDebugLog("MESSAGE_2", "LVM_GETITEMTEXTW");
                    break;
                case LVM_GETITEMTEXTA:
                    SysDebugLog("MESSAGE_2", "LVM_GETITEMTEXTA");
                    break;

                // For example, message 4235 is logged as "4235=0x108B; m.WParam=...;
                // 4235-4096=139", and the last part gives its offset from LVM_FIRST.
                default:
                    SysDebugLog("MESSAGE_2", m.Msg.ToString() + "=" + string.Format("0x{0:X}", m.Msg) + "; m.WParam=" + m.WParam.ToString() + "; " + m.Msg.ToString() + "-4096=" + (m.Msg - 4096).ToString());
                    break;
            }

            // Reached for every message that was not cancelled; NativeWindow hands it on to the
            // window procedure that was in place before AssignHandle.
            base.WndProc(ref m);
        }
        /// <summary>
        /// Returns 1 only when a handler is attached and Cancel ends up true; otherwise it returns
        /// 0. With several subscribers, all of them share one args object, so the last value
        /// written to Cancel decides.
        /// </summary>
        private int OnLvmMessageOccurred(string inMessageName)
        {
            int state = 0;
            LvmMsgEventArgs executeEventArgs = new LvmMsgEventArgs(inMessageName);

            // Copying the delegate to a local means that a handler removed between the null check
            // and the call cannot cause a null invocation.
            EventHandler<LvmMsgEventArgs> eventHandler = GotLvmMsg;
            if (eventHandler != null)
            {
                eventHandler(this, executeEventArgs);

                if (executeEventArgs.Cancel)
                {
                    state = 1;
                }
            }
            return state;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ExplorerListView"/> class.
        /// </summary>
        /// <param name="shellViewHandle">The window handle that represents the ShellView.</param>
        /// <exception cref="System.ArgumentException">Window supplied does not encapsulate an explorer window.</exception>
        public ExplorerListView(IntPtr shellViewHandle)
        {
            // Subclasses the first direct SysListView32 child of shellViewHandle; if no such child
            // exists, the check below turns the resulting zero Handle into an ArgumentException.
            AssignHandle(FindWindowEx(shellViewHandle, IntPtr.Zero, EXPLORER_LISTVIEW_CLASS, null));
            if (Handle == IntPtr.Zero)
            {
                throw new ArgumentException("Window supplied does not encapsulate an explorer window.");
            }
        }

        /// <summary>
        /// Reads the selection when the double-click arrives and passes it to ItemExecuted,
        /// returning 1 if a handler cancels. GetSelectedItem runs even when no handler is attached,
        /// and SelectedItem can be null.
        /// </summary>
        private int OnItemExecution()
        {
            int state = 0;
            ExecuteEventArgs executeEventArgs = new ExecuteEventArgs(GetSelectedItem());

            EventHandler<ExecuteEventArgs> eventHandler = ItemExecuted;
            if (eventHandler != null)
            {
                eventHandler(this, executeEventArgs);

                if (executeEventArgs.Cancel)
                {
                    state = 1;
                }
            }
            return state;
        }

        /// <summary>
        /// Gets the name of the current selected item.
        /// </summary>
        /// <returns>The name of the current selected item.</returns>
        public string GetSelectedItem()
        {
            // Stays null when no item is selected or when the list view returns a length of 0.
            string selectedItem = null;

            // 2048 bytes holds 1024 UTF-16 characters, which matches the cchTextMax set below.
            // Both blocks are freed at the end whether or not an item is selected.
            IntPtr ptrItemText = Marshal.AllocHGlobal(2048);
            IntPtr ptrItem = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(LVITEM)));

            // A start index of -1 searches from the first item, and LVNI_SELECTED returns the
            // lowest selected index, or -1 if none; for example, with items 3 and 5 selected this
            // returns 3.
            int iSelItem = SendMessage(Handle, LVM_GETNEXTITEM, new IntPtr(-1), new IntPtr(LVNI_SELECTED)).ToInt32();
            if (iSelItem > -1)
            {
                LVITEM item = new LVITEM();
                item.cchTextMax = 1024;
                item.pszText = ptrItemText;
                // fDeleteOld is false because the block was just allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(item, ptrItem, false);

                // LVM_FIRST + 115 is LVM_GETITEMTEXTW: wParam is the item index, lParam is the
                // LVITEM block, and the return value is the number of characters written into the
                // pszText buffer.
                int iLen = SendMessage(Handle, (LVM_FIRST + 115), new IntPtr(iSelItem), ptrItem).ToInt32();

                if (iLen > 0)
                {
                    // item.pszText still equals ptrItemText, so this reads iLen characters from
                    // that buffer; for example, iLen 9 yields a name such as "notes.txt".
                    selectedItem = Marshal.PtrToStringUni(item.pszText, iLen);
                }
            }

            Marshal.FreeHGlobal(ptrItemText);
            Marshal.FreeHGlobal(ptrItem);

            return selectedItem;
        }
        #endregion

        /// <summary>
        /// Appends one line per call to a per-day log file. Any exception is swallowed, so logging
        /// failures never break message handling, and the file is opened and closed on every
        /// message.
        /// </summary>
        public void SysDebugLog(string MsgType, string Msg)
        {


            try
            {
                System.DateTime date1 = System.DateTime.Now;


                // The "m" format uses MonthDayPattern, so overriding it on two formatters gives a
                // full yyyy.MM.dd HH:mm:ss stamp for each line and a yyyy_MM_dd stamp for the file
                // name.
                System.Globalization.DateTimeFormatInfo culture1 = new System.Globalization.DateTimeFormatInfo();
                System.Globalization.DateTimeFormatInfo culture2 = new System.Globalization.DateTimeFormatInfo();
                culture1.MonthDayPattern = "yyyy.MM.dd HH:mm:ss";
                culture2.MonthDayPattern = "yyyy_MM_dd";

               // The path is
               // ApplicationData\MobileWorkerFilesManager\MobileWorkerFilesManager_yyyy_MM_dd.log,
               // so each calendar day gets a new file. The folder is not created here; if it is
               // missing, the catch swallows the error and nothing is logged.
               string AppDatafilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)+"\\MobileWorkerFilesManager\\MobileWorkerFilesManager_" + date1.ToString("m", culture2) + ".log";

                // FileMode.Append creates the file if it does not exist, and the stream is closed
                // at once; the StreamWriter below reopens the file in append mode.
                FileStream objFilestream = new FileStream(AppDatafilePath, FileMode.Append, FileAccess.Write, FileShare.Write);

                objFilestream.Close();

                // With ASCII encoding, characters outside ASCII are written as '?'.
                StreamWriter SW = new StreamWriter(AppDatafilePath, true, Encoding.ASCII);

                // Each line ends with a bare "\n", not Environment.NewLine.
                string Line1 = date1.ToString("m", culture1) + " " + MsgType + " " + Msg + "\n";

                SW.Write(Line1);
                SW.Close();
            }
            catch
            {
            }

        }


    }

}
