/*
 * Shared service names; the endpoint is a local named-pipe address that CreateEndPointUrl
 * completes.
 */
namespace MWUniIntegrationService
{
    public static class GlobalConstants
    {
        /// <summary>
        /// Placeholder {0} takes the user name and {1} the process session id.
        /// </summary>
        public const string END_POINT = "net.pipe://localhost/MobileWorkerUniIntegration_{0}_{1}";
        public const string SERVICE_NAME = "Mobile Worker Uni integration service";
        public const string EXECUTABLE_NAME = "MWUniIntegrationServiceApp";
    }
}
