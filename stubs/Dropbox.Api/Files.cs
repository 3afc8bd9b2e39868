// Stand-in for Dropbox.Api.Files: download, chunked upload sessions and revisions on the local folder of DropboxClient.
// A file's revision is the SHA-256 of its content (hex); a missing file throws FileNotFoundException.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
    public class FilesUserRoutes
    {
        private static readonly ConcurrentDictionary<string, MemoryStream> Sessions = new ConcurrentDictionary<string, MemoryStream>();
        private readonly string _root;

        internal FilesUserRoutes(string root) { _root = root; }

        private string LocalPath(string path) =>
            Path.Combine(_root, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

        private FileMetadata Metadata(string path)
        {
            byte[] content = File.ReadAllBytes(LocalPath(path));
            using (var sha = SHA256.Create())
                return new FileMetadata { Size = (ulong)content.Length, Rev = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant() };
        }

        public Task<DownloadResponse> DownloadAsync(string path) =>
            Task.Run(() => new DownloadResponse(Metadata(path), LocalPath(path)));

        /// <summary>
        /// The close argument is ignored, so a closed session still takes appends here, whereas
        /// Dropbox refuses further appends to a session started with close set to true.
        /// </summary>
        public Task<UploadSessionStartResult> UploadSessionStartAsync(bool close, Stream body) => Task.Run(() =>
        {
            string id = Guid.NewGuid().ToString("N");
            var data = new MemoryStream();
            body.CopyTo(data);
            Sessions[id] = data;
            return new UploadSessionStartResult { SessionId = id };
        });

        public Task UploadSessionAppendV2Async(UploadSessionAppendArg arg, Stream body) =>
            Task.Run(() => Append(arg.Cursor, body));

        public Task<FileMetadata> UploadSessionFinishAsync(UploadSessionCursor cursor, CommitInfo commit, Stream body) => Task.Run(() =>
        {
            MemoryStream data = Append(cursor, body);
            Sessions.TryRemove(cursor.SessionId, out _);
            string local = LocalPath(commit.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, data.ToArray());
            return Metadata(commit.Path);
        });

        // As the real service does, a chunk is taken only at the offset where the session's data ends.
        private static MemoryStream Append(UploadSessionCursor cursor, Stream body)
        {
            MemoryStream data = Sessions[cursor.SessionId];
            if ((ulong)data.Length != cursor.Offset)
                throw new InvalidOperationException($"incorrect_offset: session {cursor.SessionId} holds {data.Length} bytes, cursor says {cursor.Offset}");
            body.CopyTo(data);
            return data;
        }

        /// <summary>
        /// The mode and limit arguments are ignored: the list always holds exactly one entry, the
        /// file as it is now, whereas Dropbox returns up to limit earlier revisions of the path.
        /// </summary>
        public Task<ListRevisionsResult> ListRevisionsAsync(string path, object mode, ulong limit) =>
            Task.Run(() => new ListRevisionsResult { Entries = new List<FileMetadata> { Metadata(path) } });
    }

    public class DownloadResponse
    {
        private readonly string _localPath;
        internal DownloadResponse(FileMetadata response, string localPath) { Response = response; _localPath = localPath; }
        public FileMetadata Response { get; }
        public Task<Stream> GetContentAsStreamAsync() => Task.FromResult<Stream>(File.OpenRead(_localPath));
    }

    public class FileMetadata
    {
        public ulong Size { get; internal set; }
        public string Rev { get; internal set; }
    }

    public class ListRevisionsResult
    {
        public IList<FileMetadata> Entries { get; internal set; }
    }

    public class UploadSessionStartResult
    {
        public string SessionId { get; internal set; }
    }

    public class UploadSessionCursor
    {
        public UploadSessionCursor(string sessionId, ulong offset) { SessionId = sessionId; Offset = offset; }
        public string SessionId { get; }
        public ulong Offset { get; }
    }

    public class UploadSessionAppendArg
    {
        public UploadSessionAppendArg(UploadSessionCursor cursor) { Cursor = cursor; }
        public UploadSessionCursor Cursor { get; }
    }

    public class CommitInfo
    {
        /// <summary>
        /// The mode argument is ignored, and the finish always writes over an existing file,
        /// whereas in Dropbox.Api a null mode means Add, which does not replace a different file
        /// already at the path.
        /// </summary>
        public CommitInfo(string path, WriteMode mode = null) { Path = path; }
        public string Path { get; }
    }

    // Only Overwrite is called: the finish writes the file over any earlier one.
    public class WriteMode
    {
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }
}
