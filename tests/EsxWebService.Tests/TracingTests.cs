using System;
using System.IO;
using LorleFen.Spotlight.DatasourceEsx.EsxWebService;
using Xunit;

namespace EsxWebService.Tests
{
    // Tracing is set for the whole process: these tests run one after another in this class
    public class TracingTests
    {
        [Fact]
        public void SetTracing_WritesConnectAndTestingMessagesToTheFile()
        {
            string traceFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            IEsxWebService service = StandIn.CreateService();

            service.SetTracing(true, traceFile);
            service.Connect(StandIn.Url(StandIn.InventoryFile), StandIn.UserName, StandIn.Password);
            service.Testing.AddToTrace("a message from the host");

            string trace = File.ReadAllText(traceFile);
            Assert.Contains("IEsxWebService.Connect() - Start", trace);
            Assert.Contains("ESX WebService login successful", trace);
            Assert.Contains("a message from the host", trace);
        }
    }
}
