// Stands in for the CefSharp renderer's browser interfaces (CefSharp.Common): browser, frame, request, handlers,
// event arguments, the JavaScript object repository and the script extension methods. The browser shows nothing
// and runs no script: each script it is given is recorded, and the objects bound for the page are kept by name.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser
    {
        string Address { get; }
        IRequestHandler RequestHandler { get; set; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
        void Load(string url);
        /// <summary>The scripts given to the page, in order.</summary>
        IList<string> ExecutedScripts { get; }
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
    }

    public interface IFrame
    {
        string Url { get; }
    }

    public interface IRequest
    {
        string Url { get; }
    }

    internal class Frame : IBrowser, IFrame, IRequest
    {
        public Frame(string url) { Url = url; }
        public IFrame MainFrame => this;
        public string Url { get; }
    }

    public interface IRequestHandler
    {
        /// <summary>Return true to cancel the navigation.</summary>
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
    }

    public class DownloadItem
    {
    }

    public interface IBeforeDownloadCallback
    {
    }

    public interface IDownloadItemCallback
    {
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(IBrowser browser, bool isLoading)
        {
            Browser = browser;
            IsLoading = isLoading;
        }
        public IBrowser Browser { get; }
        /// <summary>True as loading starts, false once it has ended.</summary>
        public bool IsLoading { get; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(string message, int line)
        {
            Message = message;
            Line = line;
        }
        public string Message { get; }
        public int Line { get; }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
    }

    public interface IJavascriptObjectRepository
    {
        void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null);
        /// <summary>The object bound under <paramref name="name"/>, as the page reaches it.</summary>
        object GetBoundObject(string name);
    }

    internal class JavascriptObjectRepository : IJavascriptObjectRepository
    {
        private readonly Dictionary<string, object> objects = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
        {
            objects[name] = objectToBind;
        }

        public object GetBoundObject(string name) => objects.TryGetValue(name, out var o) ? o : null;
    }

    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            lock (browser.ExecutedScripts)
                browser.ExecutedScripts.Add(script);
        }

        /// <summary>No script engine runs here: the script is recorded and the answer is unsuccessful.</summary>
        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script)
        {
            ExecuteScriptAsync(browser, script);
            return Task.FromResult(new JavascriptResponse { Success = false });
        }

        /// <summary>As <see cref="EvaluateScriptAsync"/>: the script (the body of a function whose returned promise
        /// gives the answer) is recorded and the answer is unsuccessful.</summary>
        public static Task<JavascriptResponse> EvaluateScriptAsPromiseAsync(this IWebBrowser browser, string script)
        {
            return EvaluateScriptAsync(browser, script);
        }
    }
}
