using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using TimMobileWorkerOrderTabWindow;
using MWUniIntegrationSubProcess.Ipc;

namespace CMWUniIntegrationLib
{
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("861D92C8-872F-4793-9B2C-C889F1974FEB")]
	[ComVisible(true)]
	public class OrderTab
	{
		private MainGUI _gui;
		public object us { get; set; }

		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			// Get the directory where my dlls are
			var dllDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			// Parse the assembly name so
			var asmbName = new AssemblyName(args.Name);
			var dllName = asmbName.Name;

			// Check if we are trying to load Xceed.Wpf.Controls.dll.Aero2
			// That one doesn't exists so return null
			if (dllName.StartsWith("Xceed.Wpf.Controls.") && dllName.EndsWith(".Aero2"))
			{
				return null;
			}

			string dllPath = System.IO.Path.Combine(dllDirectory, dllName + ".dll");

			try
			{
				// Try to load the dll and return it.
				return Assembly.LoadFrom(dllPath);
			}
			catch (Exception)
			{
				// No DLL has been found so return null because we can't find the assembly.
				return null;
			}
		}
		public OrderTab()
		{
			Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
		}

		public IntPtr ActivateForDx()
		{
			var uniConnectionInfo = new Fennotor.Connections.USInterop.USUniConnectionInfo(us);
			var connectionInfo = new ConnectionInfo
			{
				DataSource = uniConnectionInfo.DataSource,
				UserId = uniConnectionInfo.UserId,
				Password = uniConnectionInfo.Password,
				ClientNo = uniConnectionInfo.ClientNo,
				UniUserId = uniConnectionInfo.UniUserId
			};

			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
		try
			{
				_gui = new MainGUI(uniConnectionInfo);
				_gui.Setup();
				return _gui.ShowDialogDx();
			}
			finally
			{
				AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
			}
		}

		public bool SetCurrent(int no)
		{
			if (_gui == null)
			{
				return false;
			}

			_gui.CurrentOrderId = no;


			return true;
		}
		public bool Save()
		{
			_gui.Save();

		

			return true;
		}
		public bool CheckSave()
		{

			return true;
		}
	}
}
