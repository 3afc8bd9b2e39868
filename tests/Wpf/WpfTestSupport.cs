using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Fennotor.Connections.Uni;

namespace BackEnd.Tests.Wpf
{
    /// <summary>
    /// What the WPF parts' tests share: a fresh database folder for the SQL Server stand-in, which is also the MW stand-in's
    /// store folder.
    /// </summary>
    public abstract class WpfTestBase : IDisposable
    {
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wpf-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        protected UniConnectionInfo Info => new UniConnectionInfo { DataSource = Dir };

        protected void StoreFile(string entity, string json) => File.WriteAllText(Path.Combine(Dir, entity + ".json"), json);

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Mono has no WPF. A method that calls System.Windows.MessageBox.Show(string) (PresentationFramework) cannot even be
    /// compiled there, so for the tests an assembly of that name is made in memory whose MessageBox.Show only returns.
    /// </summary>
    public static class WpfMessageBoxShim
    {
        static Assembly _shim;

        public static void Install()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            if (!e.Name.StartsWith("PresentationFramework,", StringComparison.Ordinal))
                return null;
            if (_shim != null)
                return _shim;
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PresentationFramework"), AssemblyBuilderAccess.Run);
            var module = assembly.DefineDynamicModule("PresentationFramework");
            var result = module.DefineEnum("System.Windows.MessageBoxResult", TypeAttributes.Public, typeof(int));
            result.DefineLiteral("None", 0);
            var resultType = result.CreateType();
            var messageBox = module.DefineType("System.Windows.MessageBox", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var il = messageBox.DefineMethod("Show", MethodAttributes.Public | MethodAttributes.Static, resultType, new[] { typeof(string) }).GetILGenerator();
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ret);
            messageBox.CreateType();
            return _shim = assembly;
        }
    }
}
