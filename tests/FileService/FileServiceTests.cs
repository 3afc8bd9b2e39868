/*
 * Runs the integration service's ServiceApp in-process behind a WCF host and drives it through the
 * real client, whose private pipe proxy is swapped for a TCP channel. Downloads, uploads and
 * revision requests answer through callbacks that the client raises as events. Each test waits on
 * a Callback that success and error events both signal. The remote side is a temp folder named by
 * an environment variable, so tests seed and check remote files directly on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using MWUniIntegrationService;
using Xunit;
using ServiceClient = MWUniIntegrationServiceClient.MWUniIntegrationServiceClient;

namespace BackEnd.Tests.FileService
{
    // The file service (its internal ServiceApp) called through its client (MWUniIntegrationServiceClient). Mono's WCF can't open a duplex client
    // over named pipes, so the same ServiceApp is also hosted on NetTcpBinding on the loopback address.
    public class FileServiceTests : IDisposable
    {
        /// <summary>
        /// This is the upper limit for every callback wait, pipe connect and thread join in these
        /// tests.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "FileServiceTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _remoteRoot;
        private readonly object _service;
        private readonly ServiceHost _host;
        /// <summary>
        /// The client is created without connecting, and the constructor later gives it its
        /// channel.
        /// </summary>
        private readonly ServiceClient _client = new ServiceClient();

        public FileServiceTests()
        {
            _remoteRoot = Directory.CreateDirectory(Path.Combine(_dir, "remote")).FullName;
            // This is set before ServiceApp is created. Remote paths such as "/docs/a.bin" then
            // resolve under _remoteRoot, which is what the tests check.
            Environment.SetEnvironmentVariable("DROPBOX_STANDIN_ROOT", _remoteRoot);
            // The type is loaded by assembly and type name through reflection and created with its
            // parameterless constructor.
            _service = Activator.CreateInstance(Assembly.Load("MWUniIntegrationServiceApp").GetType("MWUniIntegrationServiceApp.ServiceApp"));

            // Port 0 lets the OS pick a free port, and the listener is stopped so the host can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = $"net.tcp://{IPAddress.Loopback}:{((IPEndPoint)listener.LocalEndpoint).Port}/FileService";
            listener.Stop();
            var binding = new NetTcpBinding(SecurityMode.None);
            // Hosting the existing instance sends every call to this one object, which the last
            // test also calls Run on.
            _host = new ServiceHost(_service);
            _host.AddServiceEndpoint(typeof(IMWUniIntegrationServiceContract), binding, address);
            _host.Open();

            // The InstanceContext wraps the client, so service callbacks arrive on it and raise
            // its events.
            var factory = new DuplexChannelFactory<IMWUniIntegrationServiceContract>(new InstanceContext(_client), binding, address);
            // Replaces the client's private pipeProxy, so its public methods send over TCP instead
            // of the named pipe.
            typeof(ServiceClient).GetField("pipeProxy", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_client, factory.CreateChannel());
        }

        public void Dispose()
        {
            // Abort tears the host down at once without waiting for open sessions.
            _host.Abort();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Produces lowercase SHA-256 hex without dashes, the form the tests expect as Revision.
        /// </summary>
        private static string Hash(byte[] content)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Fails the test with "no callback" if nothing signals within Wait, and otherwise returns
        /// the stored arguments.
        /// </summary>
        private static FileManageArgs Await(Callback source)
        {
            Assert.True(source.Done.Wait(Wait), "no callback");
            return source.Args;
        }

        /// <summary>
        /// Stores the arguments of the latest Set and signals Done. One instance is wired to
        /// success and error events alike, so a failing job ends the wait and its Error is then
        /// asserted.
        /// </summary>
        private class Callback
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public FileManageArgs Args;
            public void Set(FileManageArgs args) { Args = args; Done.Set(); }
        }

        [Fact]
        public void DownloadCopiesRemoteFileWithProgress()
        {
            // The 3000 bytes cycle through 0 to 255 and are checked byte for byte after the
            // download.
            byte[] content = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            Directory.CreateDirectory(Path.Combine(_remoteRoot, "docs"));
            File.WriteAllBytes(Path.Combine(_remoteRoot, "docs", "a.bin"), content);
            var progress = new List<int>();
            var done = new Callback();
            _client.FileDownloadProgressChangedInvoke += a => progress.Add(a.Percentage);
            _client.FileDownloadedInvoke += done.Set;
            _client.ErrorFiredInvoke += done.Set;

            string local = Path.Combine(_dir, "a.bin");
            _client.DownloadFile(new FileManageArgs { Token = "t", RemoteFile = "/docs/a.bin", LocalFile = local });

            FileManageArgs result = Await(done);
            Assert.Null(result.Error);
            Assert.Equal(100, result.Percentage);
            // A download reports progress once, at 100.
            Assert.Equal(new[] { 100 }, progress);
            Assert.Equal(content, File.ReadAllBytes(local));
        }

        [Fact]
        public void UploadOverwritesRemoteFileInChunksAndGivesItsRevision()
        {
            // These 2500 bytes replace a remote file that first holds other text, so equal content
            // proves it was overwritten.
            byte[] content = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
            string local = Path.Combine(_dir, "b.bin");
            File.WriteAllBytes(local, content);
            File.WriteAllText(Path.Combine(_remoteRoot, "b.bin"), "older content");
            var progress = new List<int>();
            var uploaded = new Callback();
            var revision = new Callback();
            _client.FileUploadProgressChangedInvoke += a => progress.Add(a.Percentage);
            _client.FileUploadedInvoke += uploaded.Set;
            _client.FileRevisionReceivedInvoke += revision.Set;
            // An error signals both callbacks, so neither wait runs into the timeout.
            _client.ErrorFiredInvoke += a => { uploaded.Set(a); revision.Set(a); };

            _client.UploadFile(new FileManageArgs { Token = "t", RemoteFile = "/b.bin", LocalFile = local });
            FileManageArgs result = Await(uploaded);
            Assert.Null(result.Error);
            // The middle step, 40, is 1000 of the 2500 bytes.
            Assert.Equal(new[] { 0, 40, 100 }, progress);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(_remoteRoot, "b.bin")));
            // The revision given on upload is the SHA-256 of the uploaded content.
            Assert.Equal(Hash(content), result.Revision);

            _client.GetFileRevision(new FileManageArgs { Token = "t", RemoteFile = "/b.bin" });
            // Asking for the revision separately returns the same value.
            Assert.Equal(result.Revision, Await(revision).Revision);
        }

        [Fact]
        public void EmptyFileUploadsAsAnEmptyRemoteFile()
        {
            string local = Path.Combine(_dir, "empty.txt");
            File.WriteAllBytes(local, new byte[0]);
            var uploaded = new Callback();
            _client.FileUploadedInvoke += uploaded.Set;
            _client.ErrorFiredInvoke += uploaded.Set;

            _client.UploadFile(new FileManageArgs { Token = "t", RemoteFile = "/empty.txt", LocalFile = local });

            FileManageArgs result = Await(uploaded);
            Assert.Null(result.Error);
            // A zero-byte upload still gets a revision, the SHA-256 of no bytes.
            Assert.Equal(Hash(new byte[0]), result.Revision);
            Assert.Empty(File.ReadAllBytes(Path.Combine(_remoteRoot, "empty.txt")));
        }

        [Theory]
        [InlineData(nameof(ServiceClient.DownloadFile))]
        [InlineData(nameof(ServiceClient.GetFileRevision))]
        public void MissingRemoteFileIsReportedAsError(string job)
        {
            var error = new Callback();
            // Error and success events share one callback, so whichever fires, its Error must name
            // the missing file.
            _client.ErrorFiredInvoke += error.Set;
            _client.FileDownloadedInvoke += error.Set;
            _client.FileRevisionReceivedInvoke += error.Set;

            // The job is picked by method name, and both methods take one FileManageArgs.
            typeof(ServiceClient).GetMethod(job).Invoke(_client, new object[] { new FileManageArgs { Token = "t", RemoteFile = "/missing.txt", LocalFile = Path.Combine(_dir, "m.txt") } });

            Assert.Contains("missing.txt", Await(error).Error);
        }

        [Fact]
        public void ClientThatNeverConnectedClosesAndDisposes()
        {
            var client = new ServiceClient();

            // Record.Exception is null when neither Close nor Dispose throws.
            Assert.Null(Record.Exception(() => { client.Close(); client.Dispose(); }));
        }

        // Under Mono no client can reach StopService over the named pipe, so the exe is checked for start and open endpoint,
        // then killed; StopService is then called over TCP on ServiceApp.Run() with its named-pipe host.
        [Fact]
        public void ServiceOpensItsPipeEndpointAndEndsOnStopService()
        {
            // The pipe name is the path part of the service's endpoint URL, without its leading
            // slash.
            string pipe = new Uri(MWUniIntegrationServiceCommon.CreateEndPointUrl()).AbsolutePath.TrimStart('/');
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GlobalConstants.EXECUTABLE_NAME + ".exe");
            // The executable sits next to the test assembly and is run through mono.
            using (Process first = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // Connecting within Wait shows the pipe endpoint is open, and the process must
                    // still be running afterwards.
                    using (var connection = new NamedPipeClientStream(".", pipe))
                        connection.Connect((int)Wait.TotalMilliseconds);
                    Assert.False(first.HasExited);
                }
                finally
                {
                    // Killing the process in finally keeps it from outliving the test.
                    first.Kill();
                }
            }

            // Run blocks until StopService, so it runs on its own thread.
            var run = new Thread(() => _service.GetType().GetMethod("Run").Invoke(_service, null));
            run.Start();
            // Connecting first ensures Run has opened the pipe before the stop request is sent.
            using (var connection = new NamedPipeClientStream(".", pipe))
                connection.Connect((int)Wait.TotalMilliseconds);
            // Stop reaches StopService over the TCP channel set up in the constructor.
            _client.Stop();
            Assert.True(run.Join(Wait), "Run() must end after StopService");
        }
    }
}
