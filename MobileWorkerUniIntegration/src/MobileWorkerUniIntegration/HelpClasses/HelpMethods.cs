/*
 * Starts a program that ships beside this one.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace MobileWorkerUniIntegration.HelpClasses
{
    public static class HelpMethods
    {
        public static bool StartApplication(string exePath)
        {
            // A missing file is logged and reported as false without trying to start anything.
            if (!File.Exists(exePath))
            {
                log4net.LogManager.GetLogger(typeof(HelpMethods)).Error("Application not found: " + exePath);
                return false;
            }
            try
            {
                // The working directory is the program's own folder, so its relative paths resolve
                // beside it; true means the process was launched, not that it finished.
                Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath) });
                return true;
            }
            catch (Exception e)
            {
                log4net.LogManager.GetLogger(typeof(HelpMethods)).Error("Failed to start " + exePath + ": " + e.Message);
                return false;
            }
        }
    }
}
