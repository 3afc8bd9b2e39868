/*
 * Writes downloaded data to a file created when the handler is constructed. ReceivedData appends
 * each chunk to the open stream, and Complete disposes it and sets it to null, so Complete must be
 * called last.
 */
using CefSharp;
using System.IO;

namespace MobileWorkerUniIntegration
{
    public class DownloadHandler : IDownloadHandler
    {
        readonly string  _path;
        Stream _stream;

        public DownloadHandler(string fileName, string path)
        {
            _path = Path.Combine(path, fileName);
            // File.Create overwrites any existing file at the combined path and keeps it open
            // until Complete.
            _stream = File.Create(_path);
        }

        public bool ReceivedData(byte[] data)
        {
            // For a one-dimensional array, GetLength(0) equals data.Length, so the whole chunk is
            // written.
            _stream.Write(data, 0, data.GetLength(0));
            return true;
        }
        public void Complete()
        {
            _stream.Dispose();
            _stream = null;
        }

        public void OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
        }

        public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
        }
    }
}
