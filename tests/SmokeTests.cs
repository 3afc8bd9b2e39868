using Xunit;

namespace BackEnd.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void EndPointUrlNamesThisUser()
        {
            Assert.Contains(System.Environment.UserName, MWUniIntegrationService.MWUniIntegrationServiceCommon.CreateEndPointUrl());
        }
    }
}
