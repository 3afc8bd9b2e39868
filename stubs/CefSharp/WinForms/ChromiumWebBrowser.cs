// Stands in for the CefSharp renderer's WinForms control (CefSharp.WinForms.ChromiumWebBrowser): a plain control that
// shows nothing. Loading a page asks the request handler, then raises LoadingStateChanged with the page's address
// twice, as the real control does: as loading starts and as it ends. The first load happens when the control's window
// is created, as with the real control.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
        public IRequestHandler RequestHandler { get; set; }
        public IJavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public IList<string> ExecutedScripts { get; } = new List<string>();

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;

        public void Load(string url)
        {
            var frame = new Frame(url);
            if (RequestHandler != null && RequestHandler.OnBeforeBrowse(this, frame, frame, frame, true, false))
                return;
            Address = url;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(frame, true));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(frame, false));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Load(Address);
        }
    }
}
