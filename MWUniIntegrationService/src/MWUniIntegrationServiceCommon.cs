/*
 * Builds the pipe endpoint from the current user name and this process's session id, giving each
 * user session its own address.
 */
using System;
using System.Diagnostics;

namespace MWUniIntegrationService
{
    public class MWUniIntegrationServiceCommon
    {
        public static string CreateEndPointUrl()
        {
            return string.Format(GlobalConstants.END_POINT, Environment.UserName,Process.GetCurrentProcess().SessionId);
        }
    }
}
