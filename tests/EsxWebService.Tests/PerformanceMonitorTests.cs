using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Xml;
using LorleFen.Spotlight.DatasourceEsx.EsxWebService;
using Xunit;

namespace EsxWebService.Tests
{
    // Records what the monitor hands the host
    internal class PerformanceRecorder : IVMPerformanceMonitorExternalEventHandler
    {
        /// <summary>
        /// Blocking collections let the test wait, with a timeout, for calls that the monitor makes
        /// from its own thread.
        /// </summary>
        internal readonly BlockingCollection<string> Xml = new BlockingCollection<string>();
        internal readonly BlockingCollection<bool> NetworkErrors = new BlockingCollection<bool>();

        public void OnVMPerformanceValuesUpdated(string vmPerformanceXml)
        {
            Xml.Add(vmPerformanceXml);
        }

        public void OnError(string errorMessage, bool errorIsANetworkError)
        {
            NetworkErrors.Add(errorIsANetworkError);
        }

        internal static IEsxWebServiceVMPerformanceMonitor Monitor(IEsxWebService service, PerformanceRecorder recorder)
        {
            IEsxWebServiceVMPerformanceMonitor monitor = service.Inventory.VirtualMachines.GetVMPerformanceMonitor();
            monitor.AddCounter("cpu", "usage", IEsxWebServicePerformanceCounterStatsType.rate, IEsxWebServicePerformanceCounterRollupType.average, false);
            monitor.AddCounter("cpu", "ready", IEsxWebServicePerformanceCounterStatsType.delta, IEsxWebServicePerformanceCounterRollupType.summation, true);
            monitor.SetExternalEventHandler(recorder);
            return monitor;
        }
    }

    public class PerformanceMonitorTests
    {
        // ESX's real-time interval, at which the monitor queries again
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(20);

        [Fact]
        public void MonitorVMs_HandsTheirNewestSampleToTheHandler_UntilStopped()
        {
            PerformanceRecorder recorder = new PerformanceRecorder();
            IEsxWebServiceVMPerformanceMonitor monitor = PerformanceRecorder.Monitor(StandIn.Connect(), recorder);

            // The ids are separated by commas, and a space after a comma is allowed.
            monitor.MonitorVMs("vm-4904, vm-6899");
            string xml;
            // The first sample has to arrive within one interval.
            Assert.True(recorder.Xml.TryTake(out xml, Interval));
            monitor.StopMonitoringVMs();

            XmlNode sample = StandIn.Load(xml).SelectSingleNode("/Esx/Performance/Samples/Sample");
            Assert.Equal(new[] { "vm-4904", "vm-6899" }, sample.SelectNodes("VirtualMachine/@ManagedObjectReferenceId").Cast<XmlNode>().Select(id => id.Value));
            XmlElement vm = (XmlElement)sample.SelectSingleNode("VirtualMachine[@ManagedObjectReferenceId='vm-4904']");
            Assert.Equal("192.0.2.11", vm.GetAttribute("IpAddress"));
            Assert.Equal("web01.corp.example", vm.GetAttribute("DnsName"));
            Assert.Equal("datacenter-2", vm.GetAttribute("DatacenterManagedObjectReferenceId"));
            // This can be any of the four usage values held for vm-4904, depending on which one is
            // newest when the query runs.
            Assert.Contains(vm.SelectSingleNode("Metric[@MetricKey='usage']/Value").InnerText, new[] { "1250", "3410", "2980", "1720" });
            // cpu.ready's milliseconds over the 20 s interval, as a percentage
            XmlElement ready = (XmlElement)vm.SelectSingleNode("Metric[@GroupKey='cpu' and @MetricKey='ready']");
            Assert.Equal("percent", ready.GetAttribute("Unit"));
            // The milliseconds of cpu.ready are divided by the 20 000 ms interval, so 610 ms gives
            // 3.05 and 400 ms gives 2.
            Assert.Contains(ready.SelectSingleNode("Value[not(@Instance)]").InnerText, new[] { "2", "2.6", "1.9", "3.05" });
            // One total Value without an Instance, plus one Value for each instance.
            Assert.Equal(3, ready.SelectNodes("Value").Count);
            // Only the counters that were added appear in the output.
            Assert.Null(vm.SelectSingleNode("Metric[@GroupKey='mem']"));

            // Once monitoring has stopped, no sample arrives within a little more than one
            // interval.
            Assert.False(recorder.Xml.TryTake(out xml, Interval + TimeSpan.FromSeconds(2)));

            // With no counters left, samples still arrive, but they hold no Metric elements.
            monitor.ClearCounters();
            monitor.MonitorVMs("vm-4904");
            Assert.True(recorder.Xml.TryTake(out xml, Interval));
            monitor.StopMonitoringVMs();
            Assert.Null(StandIn.Load(xml).SelectSingleNode("//Metric"));
        }

        [Fact]
        public void MonitorVMs_RefusesAVirtualMachineThatDoesNotExist()
        {
            IEsxWebServiceVMPerformanceMonitor monitor = PerformanceRecorder.Monitor(StandIn.Connect(), new PerformanceRecorder());

            // The error names the id that was not found, even when other ids in the list exist.
            Assert.Contains("vm-999", Assert.Throws<ApplicationException>(() => monitor.MonitorVMs("vm-4904,vm-999")).Message);
        }
    }

    public class PerformanceMonitorErrorTests
    {
        [Fact]
        public void MonitorVMs_TellsTheHandlerOfANetworkError_WhenTheServerGoesAway()
        {
            string server = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // This connection reads a copy of the inventory, so deleting it affects no other test.
            File.Copy(StandIn.InventoryFile, server);
            PerformanceRecorder recorder = new PerformanceRecorder();
            IEsxWebServiceVMPerformanceMonitor monitor = PerformanceRecorder.Monitor(StandIn.Connect(server), recorder);

            monitor.MonitorVMs("vm-4904");
            string xml;
            Assert.True(recorder.Xml.TryTake(out xml, TimeSpan.FromSeconds(20)));
            File.Delete(server);

            bool networkError;
            // The next query after the file is gone fails. Allowing 30 s leaves room for one 20 s
            // interval and the failed request.
            Assert.True(recorder.NetworkErrors.TryTake(out networkError, TimeSpan.FromSeconds(30)));
            monitor.StopMonitoringVMs();
            Assert.True(networkError);
        }
    }
}
