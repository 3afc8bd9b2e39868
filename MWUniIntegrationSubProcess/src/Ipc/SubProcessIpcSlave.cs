/*
 * The sub-process's end: connects to the master on the loopback port given as the program's argument, reads the
 * arguments, sends log lines and the startup greeting, and raises SetCurrent for each number the master sends.
 * When the master goes away it cancels the token and raises ConnectionLost.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MWUniIntegrationSubProcess.Ipc
{
    public class SubProcessIpcSlave : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly BinaryWriter _writer;
        private readonly CancellationTokenSource _cancellationSource;

        public event EventHandler ConnectionLost;
        public event EventHandler<SetCurrentEventArgs> SetCurrent;

        public SubProcessArguments Arguments { get; }

        /// <summary>
        /// Blocks until connected and the first message has been read. That message's name is
        /// skipped and its text is read as the XML arguments, so the master must send Arguments
        /// first. A port that is not a number makes int.Parse throw.
        /// </summary>
        public SubProcessIpcSlave(string port, CancellationTokenSource cancellationSource)
        {
            _cancellationSource = cancellationSource;
            _client.Connect(IPAddress.Loopback, int.Parse(port));
            var stream = _client.GetStream();
            _writer = new BinaryWriter(stream);
            var reader = new BinaryReader(stream);
            reader.ReadString(); // IpcChannel.Arguments
            Arguments = IpcChannel.FromXml(reader.ReadString());
            // The listening thread starts only after Arguments is read, so the reader is never
            // used by two threads.
            new Thread(() => Listen(reader)) { IsBackground = true, Name = "SubProcessIpcSlave" }.Start();
        }

        public void Log(LogLevel level, string message)
        {
            // The lock keeps messages from different threads, such as the listener logging a
            // handled SetCurrent, from interleaving on the stream.
            lock (_writer)
            {
                _writer.Write(IpcChannel.Log);
                _writer.Write((int)level);
                _writer.Write(message);
                _writer.Flush();
            }
        }

        public void AnnounceStartup(SubProcessGreeting greeting)
        {
            lock (_writer)
            {
                _writer.Write(IpcChannel.Startup);
                _writer.Write(greeting.WindowHandle.ToInt64());
                _writer.Flush();
            }
        }

        public void Dispose()
        {
            _client.Close();
        }

        /// <summary>
        /// Each SetCurrent message carries one int; the event runs on this background thread,
        /// before the debug line is sent back.
        /// </summary>
        private void Listen(BinaryReader reader)
        {
            try
            {
                while (true)
                {
                    if (reader.ReadString() == IpcChannel.SetCurrent)
                    {
                        var no = reader.ReadInt32();
                        SetCurrent?.Invoke(this, new SetCurrentEventArgs(no));
                        Log(LogLevel.Debug, "SetCurrent(" + no + ") handled.");
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            // Reached when the master closes the link or Dispose closes the client: the shared
            // token is cancelled first, then ConnectionLost is raised.
            _cancellationSource.Cancel();
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }
    }
}
