/*
 * Lets the browser open files (PDF, images, documents ...) in the system's default applications instead of
 * navigating to them.
 */
using CefSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MobileWorkerUniIntegration
{
    public class MyRequestHandler : IRequestHandler
    {
        static readonly string[] ExternalExtensions = { ".pdf", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff",
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".txt", ".csv", ".zip" };

        readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MyRequestHandler));

        public MainForm parentForm { get; set; }

        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            Uri uri;
            // Relative or unparsable URLs and all other extensions return false, so the browser
            // navigates as usual.
            if (!Uri.TryCreate(request.Url, UriKind.Absolute, out uri)
                || !ExternalExtensions.Contains(Path.GetExtension(uri.AbsolutePath).ToLowerInvariant()))
            {
                return false;
            }
            log.Debug("Opening " + request.Url + " in the default application.");
            // The file is opened on the form's thread through BeginInvoke, so the browser callback
            // does not wait for it.
            parentForm.BeginInvoke(new Action(() =>
            {
                try
                {
                    Process.Start(request.Url);
                }
                catch (Exception e)
                {
                    log.Error("Failed to open " + request.Url + ": " + e.Message);
                }
            }));
            // True cancels the browser's own navigation to the file.
            return true;
        }
    }
}
