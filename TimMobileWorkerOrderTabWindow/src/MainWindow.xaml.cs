/*
 * Code-behind for the order window, sharing the view model that MainGUI passes in. Both buttons
 * refresh that view model. The web button then launches a helper process over IPC, but only if the
 * order has been exported, and points it at the order's project. A flag blocks a second launch
 * while one is in flight, and it is cleared on refusal, on launch failure or when the helper
 * exits.
 */
using Fennotor.Connections.Uni;
using MWUniIntegrationSubProcess.Ipc;
using System;
using System.Threading.Tasks;
using System.Windows;
using TimMobileWorkerOrderTabWindow.ViewModel;
using ConnectionInfo = MWUniIntegrationSubProcess.Ipc.ConnectionInfo;

namespace TimMobileWorkerOrderTabWindow
{
    public partial class MainWindow : Window
    {
        private TimMobileWorkerOrderTabWindowViewModel _viewModel;
        private readonly IUniConnectionInfo _uniConnectionInfo;

        /// <summary>
        /// Set on the UI thread at launch, and cleared either from the background task or from the
        /// exit event.
        /// </summary>
        private bool _isSubProcessRunning = false;

        public MainWindow(TimMobileWorkerOrderTabWindowViewModel viewModel, IUniConnectionInfo uniConnectionInfo)
        {
            _viewModel = viewModel;
            _uniConnectionInfo = uniConnectionInfo;
            InitializeComponent();
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// Forces a layout pass at the window's current Width and Height so the contents follow the
        /// new size at once.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var wnd_size = new Size(this.Width, this.Height);
            Measure(wnd_size);

            Arrange(new Rect(new System.Windows.Point(0, 0), wnd_size));
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Refresh();
        }

        private void InvokeMobileWorkerWeb_Click(object sender, RoutedEventArgs e)
        {
            if (_isSubProcessRunning)
            {
                return;
            }

            _isSubProcessRunning = true;

            // Refreshes first so that Exported and ProjectNo reflect the current data, not an
            // earlier load.
            _viewModel.Refresh();
            if (!_viewModel.Exported)
            {
                _isSubProcessRunning = false;
                MessageBox.Show("Ordren er ikke synkronisert til Mobile Worker", "Advarsel");
                return;
            }

            // Runs the startup off the UI thread because WaitForStartup waits for the helper, so
            // the click handler returns at once.
            Task.Run(() =>
            {
                try
                {
                    var connInfo = new MWUniIntegrationSubProcess.Ipc.ConnectionInfo()
                    {
                        DataSource = _uniConnectionInfo.DataSource,
                        UserId = _uniConnectionInfo.UserId,
                        Password = _uniConnectionInfo.Password,
                        ClientNo = _uniConnectionInfo.ClientNo,
                        UniUserId = _uniConnectionInfo.UniUserId
                    };

                    var ipcMaster = new SubProcessIpcMaster(new DebugLogger(LogLevel.Debug), connInfo);

                    // Subscribed before waiting for startup, so an exit at any later point clears
                    // the flag.
                    ipcMaster.SubProcessExited += IpcMaster_SubProcessExited;

                    ipcMaster.WaitForStartup();

                    ipcMaster.SetCurrent(_viewModel.ProjectNo);
                }
                catch (Exception ex)
                {
                    // A failure in construction, startup or SetCurrent lets a later click retry,
                    // and the message goes through the Dispatcher because this code runs on a pool
                    // thread.
                    _isSubProcessRunning = false;

                    Dispatcher.Invoke(() => MessageBox.Show(ex.Message));
                }
            });
        }

        private void IpcMaster_SubProcessExited(object sender, EventArgs e)
        {
            _isSubProcessRunning = false;
        }
    }
}
