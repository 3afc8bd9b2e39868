// The ERP's part for its two Mobile Worker tabs (CMWUniIntegrationLib): it signs in (the login stand-in: settings UniDataSource, UniClientNo,
// ...), gets its object `us`, creates the tabs, sets `us` and calls what the ERP calls, printing what each call returns.
// The log lines of the sub-process come back over the IPC link to the trace output, shown here on the console.
// Usage: ErpHost <project no> <order no>
using System;
using System.Diagnostics;
using CMWUniIntegrationLib;
using Fennotor.Login.UniV3;

namespace ErpHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            int projectNo = int.Parse(args[0]), orderNo = int.Parse(args[1]);
            Trace.Listeners.Add(new ConsoleTraceListener());
            var us = FennotorUniLogin.SelectClient(FennotorUniLogin.Login(), "MobileWorkerUniIntegration").CreateUS();

            var contractingTab = new ContractingTab { us = us };
            Print("ContractingTab.ActivateForDx()", () => contractingTab.ActivateForDx());
            Print($"ContractingTab.SetCurrent({projectNo})", () => contractingTab.SetCurrent(projectNo));
            Print($"ContractingTab.SaveData({projectNo})", () => contractingTab.SaveData(projectNo));
            Print("ContractingTab.CheckSave()", () => contractingTab.CheckSave());

            var orderTab = new OrderTab { us = us };
            Print("OrderTab.ActivateForDx()", () => orderTab.ActivateForDx());
            Print($"OrderTab.SetCurrent({orderNo})", () => orderTab.SetCurrent(orderNo));
            Print("OrderTab.Save()", () => orderTab.Save());

            Console.WriteLine("Press Enter to close the ERP (the sub-process then exits).");
            Console.ReadLine();
        }

        static void Print(string call, Func<object> run)
        {
            try
            {
                Console.WriteLine(call + " returned " + run());
            }
            catch (Exception ex)
            {
                Console.WriteLine(call + " threw " + ex.GetType().FullName + ": " + ex.Message);
            }
        }
    }
}
