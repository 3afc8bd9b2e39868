/*
 * Each test hooks a trace listener that records every trace line and uses a fresh temp folder as
 * the ERP's database folder. ContractingTab.ActivateForDx starts the sub-process and returns its
 * window handle, SetCurrent sends a message over the link, and the master's Dispose ends the
 * sub-process. Private fields of ContractingTab and SubProcessIpcMaster are read by reflection to
 * reach the process. Eventually polls for log lines that arrive asynchronously, and ChildrenOf
 * finds the processes the sub-process started so they can be killed.
 */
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
    /// The ERP's contracting tab starts the sub-process (MWUniIntegrationSubProcess) over the IPC link; the sub-process opens the client's window
    /// under Xvfb. The log lines that come back over the link are caught from the trace output.
    /// </summary>
    public class SubProcessTests : IDisposable
    {
        /// <summary>
        /// The folder is created as soon as the instance is built, and FullName gives its absolute
        /// path.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ipc-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly LogLines log = new LogLines();

        private sealed class LogLines : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) => WriteLine(message);
            /// <summary>
            /// The lock is needed because Has reads the list while log lines may be written from
            /// other threads.
            /// </summary>
            public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
            public bool Has(string text) { lock (Lines) return Lines.Any(l => l.Contains(text)); }
        }

        public SubProcessTests()
        {
            // Trace.Listeners is shared by the whole process, so Dispose must remove this listener
            // again.
            Trace.Listeners.Add(log);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(log);
            // In the second test the folder has been replaced by a file. Directory.Delete then
            // throws an IOException, and File.Delete removes the file instead.
            try { Directory.Delete(dir, true); } catch (IOException) { File.Delete(dir); }
        }

        private static bool Eventually(Func<bool> condition)
        {
            // Polls up to 200 times, 100 ms apart, so it waits about 20 seconds; the final check
            // covers a condition that turns true on the last sleep.
            for (var i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        /// <summary>The processes that <paramref name="pid"/> started (Linux: from /proc/N/stat, "pid (name) state ppid ...").</summary>
        private static List<Process> ChildrenOf(int pid)
        {
            var children = new List<Process>();
            // Only /proc entries whose names are all digits are processes.
            foreach (var dir in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    var stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    // The last ')' is used because a process name may itself contain parentheses.
                    // For "42 (a (b)) S 17 ...", skipping ") " leaves "S 17 ...", so field 1 is
                    // the parent pid, 17.
                    if (int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]) == pid)
                        children.Add(Process.GetProcessById(int.Parse(Path.GetFileName(dir))));
                }
                catch (Exception e) when (e is IOException || e is ArgumentException) { }
            }
            return children;
        }

        [Fact]
        public void ContractingTab_starts_the_window_sends_SetCurrent_and_the_sub_process_exits_when_the_master_goes_away()
        {
            // A full set of credentials is passed, unlike the failing test, which gives only the
            // folder and client number.
            var us = new UniConnectionInfo { DataSource = dir, ClientNo = 1, UserId = "ola", Password = "secret", UniUserId = 7 }.CreateUS();
            var tab = new ContractingTab { us = us };

            var handle = tab.ActivateForDx();

            Assert.NotEqual(IntPtr.Zero, handle);
            Assert.True(log.Has("[Info] Subprocess started."));

            // SetCurrent only reports that the message was sent. Handling is logged later, hence
            // the polling.
            Assert.True(tab.SetCurrent(1234));
            Assert.True(Eventually(() => log.Has("[Debug] SetCurrent(1234) handled.")));

            var master = (SubProcessIpcMaster)typeof(ContractingTab).GetField("_ipcMaster", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tab);
            var subProcess = (Process)typeof(SubProcessIpcMaster).GetField("_process", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(master);
            // The window starts the file service, whose stop can't reach it under Mono (named-pipe duplex): ended here.
            var fileService = ChildrenOf(subProcess.Id);
            try
            {
                var exited = new ManualResetEventSlim();
                // The handler is attached before Dispose, so an exit that happens during Dispose
                // is not missed.
                master.SubProcessExited += (s, e) => exited.Set();
                master.Dispose();
                Assert.True(exited.Wait(TimeSpan.FromSeconds(20)));
            }
            finally
            {
                // Runs in finally, so the children are killed even when the wait fails.
                fileService.ForEach(p => p.Kill());
            }
        }

        [Fact]
        public void A_sub_process_that_fails_before_its_window_logs_the_error_back_and_ActivateForDx_throws()
        {
            var us = new UniConnectionInfo { DataSource = dir, ClientNo = 1 }.CreateUS();
            // The sub-process can't open the ERP's databases: the folder is now a file.
            Directory.Delete(dir, true);
            // An empty file now sits at the database folder's path.
            File.WriteAllText(dir, "");
            var tab = new ContractingTab { us = us };

            Assert.Throws<InvalidOperationException>(() => tab.ActivateForDx());
            Assert.True(log.Has("[Error] An error occurred"));
            Assert.True(log.Has("[Info] Subprocess completed."));
        }
    }
}
