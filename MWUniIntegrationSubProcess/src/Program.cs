/*
 * Starts from a single command-line argument that sets up an IPC link to a parent process, from
 * which it reads the ERP connection details. It opens the ERP object with them and builds the
 * Mobile Worker window on it. It then sends the parent the window's handle and runs the window's
 * message loop until the window closes or the link drops. While the window runs, the parent's
 * SetCurrent requests are forwarded to the window's thread. The IPC link stays open for the whole
 * run and is disposed after the loop ends.
 */
using MobileWorkerUniIntegration;
using Fennotor.Connections.Uni;
using Fennotor.Connections.USInterop;
using MWUniIntegrationSubProcess.Ipc;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MWUniIntegrationSubProcess
{
    class Program
    {
        /// <summary>
        /// WinForms needs the single-threaded apartment on the thread that runs the message loop.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // The outer catch swallows everything, including an empty args array or a failure
            // creating the IPC link, so the process then exits with no report at all.
            try
            {
                // Only the IPC link receives this source; Main itself never cancels it.
                var cancellationSource = new CancellationTokenSource();

                using (var subProcessIpcSlave = new SubProcessIpcSlave(args[0], cancellationSource))
                {
                    SubProcessArguments subProcessArgs = subProcessIpcSlave.Arguments;
                    subProcessIpcSlave.Log(LogLevel.Info, "Subprocess started.");

                    try
                    {
                        // Create Unieconomic connection
                        var uniConnectionInfo = new UniConnectionInfo()
                        {
                            DataSource = subProcessArgs.Connection.DataSource,
                            UserId = subProcessArgs.Connection.UserId,
                            Password = subProcessArgs.Connection.Password,
                            ClientNo = subProcessArgs.Connection.ClientNo,
                            ClientYear = 0,
                            ModuleId = MelvivexModuleId.Mobile_Worker,
                            UniUserId = subProcessArgs.Connection.UniUserId,
                        };

                        object us = uniConnectionInfo.CreateUS();

                        // Initialize the Unieconomic object for Mobile Worker.
                        var uniIntegration = new MobileWorkerUniIntegration.MobileWorkerUniIntegration();
                        // us must be set before CreateWindow, because CreateWindow runs Setup,
                        // which reads the ERP database through us.
                        uniIntegration.us = us;

                        // Create main form
                        var mainForm = uniIntegration.CreateWindow();

                        // Connection lost event
                        subProcessIpcSlave.ConnectionLost += (sender, eventArgs) =>
                        {
                            // Ending the message loop lets Application.Run below return, so the
                            // completion is logged and the using block disposes the IPC link.
                            Application.Exit();
                        };

                        // Setting window and announcing handle
                        var windowHandle = mainForm.Handle;
                        // The handle was read just before Show, which forces the window handle to
                        // exist, so the greeting below can carry it.
                        mainForm.Show();

                        // Change order event
                        subProcessIpcSlave.SetCurrent += (sender, eventArgs) =>
                        {
                            // The action is built once and used for both the first try and the
                            // retry, so both select the same number.
                            var action = new Action(() =>
                            {
                                uniIntegration.SetCurrent(eventArgs.No);
                            });
                            try
                            {
                                // Invoke runs the action on the thread that owns mainForm and
                                // blocks the raising thread until it finishes.
                                mainForm.Invoke(action);
                            }
                            catch (Exception)
                            {
                                // Any exception from the first Invoke leads to exactly one retry
                                // four seconds later on a continuation; an exception from that
                                // retry stays in the continuation's task and is not logged.
                                Task.Delay(TimeSpan.FromSeconds(4))
                                    .ContinueWith((task) =>
                                    {
                                        mainForm.Invoke(action);
                                    });
                            }
                        };

                        // The greeting is sent only after both handlers are attached, so a request
                        // that follows it is not missed.
                        subProcessIpcSlave.AnnounceStartup(new SubProcessGreeting() { WindowHandle = windowHandle });

                        // Blocks until the form closes or Application.Exit is called.
                        Application.Run(mainForm);
                    }
                    catch (Exception ex)
                    {
                        // A failure while connecting or building the window is reported through
                        // the link, and the completion message is still sent afterwards.
                        subProcessIpcSlave.Log(LogLevel.Error, "An error occurred: " + ex.ToString());
                    }

                    subProcessIpcSlave.Log(LogLevel.Info, "Subprocess completed.");
                }
            }
            catch
            {
            }
        }
    }
}
