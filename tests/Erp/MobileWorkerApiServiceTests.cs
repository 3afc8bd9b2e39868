/*
 * Builds the MobileWorker API service on the file URI of an empty temp folder. It writes a
 * customer through the client the service hands out, then reads the customer back with a filtered
 * query. A second GetApiClient call must return the same client instance. The folder is removed
 * even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MWIntegrationClient;
using Xunit;

namespace BackEnd.Tests.Erp
{
    public class MobileWorkerApiServiceTests
    {
        [Fact]
        public void ServiceHandsOutOneWorkingClient()
        {
            var folder = Path.Combine(Path.GetTempPath(), "mw-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var service = new MobileWorkerApiService.MobileWorkerApiService(new Uri(folder).AbsoluteUri, "c1", "key");
                var client = service.GetApiClient();

                Assert.True(client.POST("Customers", new { Name = "Kunde A" }).Success);
                var read = client.GET<List<Dictionary<string, object>>>(OQuery.From("Customers").Where("m => m.Name eq 'Kunde A'").ToString());

                Assert.True(read.Success);
                Assert.Single(read.Data);
                Assert.Same(client, service.GetApiClient());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
