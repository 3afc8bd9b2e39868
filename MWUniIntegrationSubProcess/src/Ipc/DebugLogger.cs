/*
 * The master's log: the lines the sub-process sends back, from the given level up, go to the trace output.
 */
using System;
using System.Diagnostics;

namespace MWUniIntegrationSubProcess.Ipc
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public class DebugLogger
    {
        private readonly LogLevel _minimumLevel;

        public DebugLogger(LogLevel minimumLevel)
        {
            _minimumLevel = minimumLevel;
        }

        public void Log(LogLevel level, string message)
        {
            if (level >= _minimumLevel)
            {
                Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + level + "] " + message, "MWUniIntegrationSubProcess");
            }
        }
    }
}
