/*
 * Wraps one view model and its WPF window in a small host API. Construct it with the connection
 * info, set an order id, call Setup to create the window, then show the window either modally or
 * non-modally and get its native handle back. The order id can be set before or after Setup,
 * because Setup pushes the stored value. Save forwards to the view model.
 */
using System;
using System.Dynamic;
using System.Windows.Forms;
using TimMobileWorkerOrderTabWindow.ViewModel;
using Fennotor.Connections.Uni;
using System.Windows.Interop;

namespace TimMobileWorkerOrderTabWindow
{
    public class MainGUI
    {
        private MainWindow Window;
        private readonly IUniConnectionInfo _uniConnectionInfo;
        private readonly TimMobileWorkerOrderTabWindowViewModel _viewModel;
        /// <summary>
        /// This is -1 until the host assigns an order, and Setup pushes whatever value is held,
        /// including -1.
        /// </summary>
        private int conf_CurrentOrderId = -1;
        public MainGUI(IUniConnectionInfo uniConnectionInfo)
        {
            _uniConnectionInfo = uniConnectionInfo;
            _viewModel = new TimMobileWorkerOrderTabWindowViewModel(_uniConnectionInfo);
        }
        public int CurrentOrderId
        {
            set
            {
                conf_CurrentOrderId = value;
                // There is no window before Setup, so the value is only stored here and Setup
                // applies it later.
                if (Window != null)
                {
                    _viewModel.OrderNo = conf_CurrentOrderId;
                }
            }
        }
        public void Setup()
        {
            Window = new MainWindow(_viewModel, _uniConnectionInfo);
            _viewModel.OrderNo = conf_CurrentOrderId;
        }

        /// <summary>
        /// Returns true only when the window's DialogResult is true. If anything throws, including
        /// a call made before Setup, the exception is shown in a message box and the method returns
        /// false.
        /// </summary>
        public bool ShowDialog()

        {
            try
            {
                return Window.ShowDialog() == true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Advarsel", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return false;
        }

        /// <summary>
        /// Shows the window non-modally at 50 by 50 and returns its Win32 handle, or IntPtr.Zero if
        /// anything throws.
        /// </summary>
        public IntPtr ShowDialogDx()
        {
            try
            {
                Window.Width = 50;
                Window.Height = 50;
                Window.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                Window.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                Window.Show();
                var myWindowInteropHelper = new WindowInteropHelper(Window);
                return myWindowInteropHelper.EnsureHandle();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Advarsel", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return IntPtr.Zero;
        }
        /// <summary>
        /// Always reports success, and exceptions from the view model's Save are not caught here.
        /// </summary>
        public bool Save()
        {

            _viewModel.Save();
            return true;
        }

        public bool CheckSave()
        {
            return true;
        }


    }
}
