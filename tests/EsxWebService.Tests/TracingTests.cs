/*
 * Tests that turning on the ESX web service's tracing sends its own connect and login messages,
 * and messages added through its testing hook, to the chosen file. They also check that the file
 * holds every message when the service and the host's trace write to it at once.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LorleFen.Shared.Common;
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
            // A new GUID per test gives each run its own trace file.
            string traceFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            IEsxWebService service = StandIn.CreateService();

            // Tracing must be on before Connect, or the connect and login messages never reach the
            // file.
            service.SetTracing(true, traceFile);
            service.Connect(StandIn.Url(StandIn.InventoryFile), StandIn.UserName, StandIn.Password);
            service.Testing.AddToTrace("a message from the host");

            string trace = File.ReadAllText(traceFile);
            Assert.Contains("IEsxWebService.Connect() - Start", trace);
            Assert.Contains("ESX WebService login successful", trace);
            Assert.Contains("a message from the host", trace);
        }

        [Fact]
        public void SetTracing_SharesTheFileWithTheHostsOwnTrace_FromSeveralThreadsAtOnce()
        {
            string traceFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".log");
            IEsxWebService service = StandIn.CreateService();
            service.SetTracing(true, traceFile);
            // The test expects this host trace's messages to land in the same file the service
            // traces to.
            IQTraceFile hostTrace = QTrace.GetTraceFile("Host");

            // Even indexes write through the service and odd ones through the host, so each side
            // writes 200 messages concurrently.
            Parallel.For(0, 400, i =>
            {
                if (i % 2 == 0)
                    service.Testing.AddToTrace("from the service");
                else
                    hostTrace.AddMessage("from the host");
            });

            // Expecting exactly 400 lines assumes one line per message: a lost or merged write
            // would change the count.
            Assert.Equal(400, File.ReadAllLines(traceFile).Length);
        }
    }
}
