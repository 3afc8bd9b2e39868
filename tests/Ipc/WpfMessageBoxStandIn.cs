using System;
using System.Reflection;
using System.Reflection.Emit;

namespace BackEnd.Tests.Ipc
{
    /// <summary>
    /// Mono has no WPF (PresentationFramework), and a method that calls System.Windows.MessageBox.Show(string) cannot be
    /// compiled without it: for the tests, an assembly of that name is made in memory whose MessageBox.Show only returns.
    /// </summary>
    static class WpfMessageBoxStandIn
    {
        static Assembly _assembly;

        public static void Install()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= Resolve;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            if (!e.Name.StartsWith("PresentationFramework,", StringComparison.Ordinal))
                return null;
            if (_assembly != null)
                return _assembly;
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
            return _assembly = assembly;
        }
    }
}
