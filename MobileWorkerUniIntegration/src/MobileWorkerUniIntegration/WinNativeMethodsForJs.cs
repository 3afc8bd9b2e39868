/*
 * The object the web page calls (bound as WrapperMethodsForJs, method names camel-cased by the binder). Each call
 * raises the matching event for the window; calls come on the browser's thread.
 */
namespace MobileWorkerUniIntegration
{
    public class WinNativeMethodsForJs
    {
        /// <summary>
        /// Each event runs its handlers synchronously on the caller's thread, the browser's, so a
        /// handler that touches the window must marshal to the window's thread itself.
        /// </summary>
        public delegate void EditFileInDropBoxInvokeHandler(FileForManageInfo objFileForManageInfo);
        public event EditFileInDropBoxInvokeHandler EditFileInDropBoxInvoke;
        public delegate void DownloadFileFromDropBoxInvokeHandler(FileForManageInfo objFileForManageInfo);
        public event DownloadFileFromDropBoxInvokeHandler DownloadFileFromDropBoxInvoke;
        public delegate void ChangeCurrentUserPasswordInvokeHandler(string userName, string password);
        public event ChangeCurrentUserPasswordInvokeHandler ChangeCurrentUserPasswordInvoke;
        public delegate void SetDropBoxTokenInvokeHandler(string token);
        public event SetDropBoxTokenInvokeHandler SetDropBoxTokenInvoke;
        public delegate void InvokeExternalSyncSystemHandler();
        public event InvokeExternalSyncSystemHandler ExternalSyncSystemInvoke;

        /// <summary>
        /// Only stored here; none of this class's methods reads it.
        /// </summary>
        public string MobileWorkerWebAppUrl { get; set; }

        public void EditFileInDropBox(FileForManageInfo file)
        {
            // With no subscriber the call is dropped without any error or return value for the
            // page.
            EditFileInDropBoxInvoke?.Invoke(file);
        }

        public void DownloadFileFromDropBox(FileForManageInfo file)
        {
            DownloadFileFromDropBoxInvoke?.Invoke(file);
        }

        public void ChangeCurrentUserPassword(string userName, string password)
        {
            // The user name and password reach the handler exactly as the page sent them.
            ChangeCurrentUserPasswordInvoke?.Invoke(userName, password);
        }

        public void SetDropBoxToken(string token)
        {
            // The token is handed on unchanged and not kept in this object.
            SetDropBoxTokenInvoke?.Invoke(token);
        }

        public void InvokeExternalSyncSystem()
        {
            // Takes no data; the page only signals that a sync is wanted, and any result has to
            // come back to the page some other way.
            ExternalSyncSystemInvoke?.Invoke();
        }
    }
}
