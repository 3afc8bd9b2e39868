/*
 * The host's end: starts the sub-process (this program, MWUniIntegrationSubProcess.exe) with the port of a loopback
 * listener as its one argument, hands it the arguments once it connects, passes its log lines to the logger, and
 * sends it the current number. WaitForStartup blocks until the sub-process has announced its window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace MWUniIntegrationSubProcess.Ipc
{
    public class SubProcessIpcMaster : IDisposable
    {
        private readonly DebugLogger _logger;
        private readonly TcpListener _listener;
        private readonly Process _process;
        private readonly TaskCompletionSource<SubProcessGreeting> _greeting = new TaskCompletionSource<SubProcessGreeting>();
        private readonly object _sending = new object();
        private TcpClient _client;
        private BinaryWriter _writer;

        public event EventHandler SubProcessExited;

        public SubProcessIpcMaster(DebugLogger logger, ConnectionInfo connection)
        {
            _logger = logger;
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // This program's own file (CodeBase rather than Location, which a shadow copy moves).
            var exe = new Uri(typeof(SubProcessIpcMaster).Assembly.CodeBase).LocalPath;
            _process = new Process
            {
                StartInfo = new ProcessStartInfo(exe, port.ToString()) { UseShellExecute = false },
                EnableRaisingEvents = true
            };
            _process.Exited += Process_Exited;
            _process.Start();
            _logger.Log(LogLevel.Debug, "Started " + exe + " " + port + " (process " + _process.Id + ").");
            new Thread(() => Listen(connection)) { IsBackground = true, Name = "SubProcessIpcMaster" }.Start();
        }

        /// <summary>Waits until the sub-process has shown its window; throws if it exits before that.</summary>
        public SubProcessGreeting WaitForStartup()
        {
            return _greeting.Task.GetAwaiter().GetResult();
        }

        public void SetCurrent(int no)
        {
            lock (_sending)
            {
                _writer.Write(IpcChannel.SetCurrent);
                _writer.Write(no);
                _writer.Flush();
            }
        }

        /// <summary>Closes the link, as the end of the host's process does; the sub-process then exits.</summary>
        public void Dispose()
        {
            _listener.Stop();
            _client?.Close();
        }

        private void Listen(ConnectionInfo connection)
        {
            try
            {
                _client = _listener.AcceptTcpClient();
                _listener.Stop();
                var stream = _client.GetStream();
                lock (_sending)
                {
                    _writer = new BinaryWriter(stream);
                    _writer.Write(IpcChannel.Arguments);
                    _writer.Write(IpcChannel.ToXml(new SubProcessArguments { Connection = connection }));
                    _writer.Flush();
                }
                var reader = new BinaryReader(stream);
                while (true)
                {
                    switch (reader.ReadString())
                    {
                        case IpcChannel.Log:
                            var level = (LogLevel)reader.ReadInt32();
                            _logger.Log(level, reader.ReadString());
                            break;
                        case IpcChannel.Startup:
                            _greeting.TrySetResult(new SubProcessGreeting { WindowHandle = new IntPtr(reader.ReadInt64()) });
                            break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
                _logger.Log(LogLevel.Debug, "Link to the sub-process closed: " + ex.Message);
            }
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            _logger.Log(LogLevel.Debug, "Sub-process exited with code " + _process.ExitCode + ".");
            _greeting.TrySetException(new InvalidOperationException("The sub-process exited before it showed its window."));
            _listener.Stop();
            SubProcessExited?.Invoke(this, EventArgs.Empty);
        }
    }
}
