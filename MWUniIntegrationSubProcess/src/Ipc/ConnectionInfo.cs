/*
 * What the master hands the sub-process when it starts: the ERP connection (with the password) that the sub-process
 * signs in with; and what the sub-process answers once its window is up.
 */
using System;

namespace MWUniIntegrationSubProcess.Ipc
{
    [Serializable]
    public class ConnectionInfo
    {
        public string DataSource { get; set; }
        public string UserId { get; set; }
        public string Password { get; set; }
        public int ClientNo { get; set; }
        public int UniUserId { get; set; }
    }

    [Serializable]
    public class SubProcessArguments
    {
        public ConnectionInfo Connection { get; set; }
    }

    [Serializable]
    public class SubProcessGreeting
    {
        /// <summary>The sub-process's main window, for the host to embed.</summary>
        public IntPtr WindowHandle { get; set; }
    }

    public class SetCurrentEventArgs : EventArgs
    {
        public SetCurrentEventArgs(int no) { No = no; }

        public int No { get; }
    }
}
