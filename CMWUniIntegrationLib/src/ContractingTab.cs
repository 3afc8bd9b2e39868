using MWUniIntegrationSubProcess.Ipc;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CMWUniIntegrationLib
{
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("362FF1DD-7A50-49A5-9E41-6AC36045894B")]
	[ComVisible(true)]
	public class ContractingTab
	{
		private SubProcessIpcMaster _ipcMaster;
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

			string dllPath = System.IO.Path.Combine(dllDirectory, string.Format("{0}.dll", dllName));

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
		public ContractingTab()
		{
			Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
		}
		~ContractingTab()
		{
			AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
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
			var logger = new DebugLogger(LogLevel.Debug);
			_ipcMaster = new SubProcessIpcMaster(logger, connectionInfo);
			
			return _ipcMaster.WaitForStartup().WindowHandle;
		}
		public bool SetCurrent(int no)
		{
			_ipcMaster.SetCurrent(no);
		
			return true;
		}
		public bool SaveData(int currentNo)
		{
			return true;
		}
		public bool CheckSave()
		{
			return true;
		}
	}
}
