using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CMWUniIntegrationLib;
using Fennotor.Connections.Uni;
using MWUniIntegrationSubProcess.Ipc;
using Xunit;

namespace BackEnd.Tests.Ipc
{
    /// <summary>
    /// The ERP's contracting tab (012) starts the sub-process (021) over the IPC link; the sub-process opens the 018 window
    /// under Xvfb. The log lines that come back over the link are caught from the trace output.
    /// </summary>
    public class SubProcessTests : IDisposable
    {
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ipc-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly LogLines log = new LogLines();

        private sealed class LogLines : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) => WriteLine(message);
            public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
            public bool Has(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
        }

        public SubProcessTests()
        {
            Trace.Listeners.Add(log);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(log);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private static bool Eventually(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void ContractingTab_starts_the_window_sends_SetCurrent_and_the_sub_process_exits_when_the_master_goes_away()
        {
            var us = new UniConnectionInfo { DataSource = dir, ClientNo = 1, UserId = "ola", Password = "secret", UniUserId = 7 }.CreateUS();
            var tab = new ContractingTab { us = us };

            var handle = tab.ActivateForDx();

            Assert.NotEqual(IntPtr.Zero, handle);
            Assert.True(log.Has("[Info] Subprocess started."));

            Assert.True(tab.SetCurrent(1234));
            Assert.True(Eventually(() => log.Has("[Debug] SetCurrent(1234) handled.")));

            var master = (SubProcessIpcMaster)typeof(ContractingTab).GetField("_ipcMaster", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tab);
            var exited = new ManualResetEventSlim();
            master.SubProcessExited += (s, e) => exited.Set();
            master.Dispose();
            Assert.True(exited.Wait(TimeSpan.FromSeconds(20)));
        }
    }
}
