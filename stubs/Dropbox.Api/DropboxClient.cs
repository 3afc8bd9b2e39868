// Stand-in for Dropbox.Api's DropboxClient: the file store is the local folder that the environment variable
// DROPBOX_STANDIN_ROOT names (default: <temp>/Dropbox); a remote path "/a/b.txt" is <root>/a/b.txt. The token is not used.
using System;
using System.IO;
using Dropbox.Api.Files;

namespace Dropbox.Api
{
    public class DropboxClient
    {
        public DropboxClient(string oauth2AccessToken)
        {
            string root = Environment.GetEnvironmentVariable("DROPBOX_STANDIN_ROOT");
            Files = new FilesUserRoutes(string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "Dropbox") : root);
        }

        public FilesUserRoutes Files { get; }
    }
}

namespace Dropbox.Api.FileProperties
{
    // Stand-in: the file service imports this namespace but calls nothing in it.
    internal static class NamespaceMarker { }
}
