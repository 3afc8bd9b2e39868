/*
 * Logs in, selects the client, gives the integration a US object from that connection, sets it up
 * and runs its window, showing any failure's message.
 */
using System;
using System.Windows.Forms;
using Fennotor.Connections.Uni;
using Fennotor.Connections.USInterop;
using Fennotor.Login.UniV3;
using MobileWorkerUniIntegration;

namespace MobileWorkerUniIntegrationManager
{
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                IUniConnectionInfo unicon = FennotorUniLogin.Login();
                // The selected connection replaces the login one, so CreateUS below uses it.
                unicon = FennotorUniLogin.SelectClient(unicon, "MobileWorkerUniIntegration");
                MobileWorkerUniIntegration.MobileWorkerUniIntegration integration =
               new MobileWorkerUniIntegration.MobileWorkerUniIntegration() { us = unicon.CreateUS() };
                // Setup runs before CreateWindow.
                integration.Setup();
            Application.Run(integration.CreateWindow());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
