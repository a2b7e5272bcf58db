using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using LorleFen.Spotlight.DatasourceEsx.EsxWebService;
using Xunit;

namespace EsxWebService.Tests
{
    public class TestingTests
    {
        /// <summary>
        /// The Testing members are used here without connecting.
        /// </summary>
        private readonly IEsxWebServiceTesting testing = StandIn.CreateService().Testing;

        [Fact]
        public void ThrowException_ThrowsTheMessageGiven()
        {
            Assert.Equal("thrown on request", Assert.Throws<ApplicationException>(() => testing.ThrowException("thrown on request")).Message);
        }

        [Fact]
        public void GetTestInventoryXml_GivesEachKindUnderItsDatacenters()
        {
            // This test inventory is fixed and does not come from the server's inventory file.
            Assert.Equal(new[] { "datacenter-1", "datacenter-2", "datacenter-3", "datacenter-4" }, StandIn.Ids(testing.GetTestInventoryXmlForDatacenters(), "/Esx/Inventory/Datacenter"));
            Assert.Equal(new[] { "datastore-1" }, StandIn.Ids(testing.GetTestInventoryXmlForDatastores(), "//Datacenter[@ManagedObjectReferenceId='datacenter-1']/Datastore"));
            Assert.Equal(new[] { "network-2" }, StandIn.Ids(testing.GetTestInventoryXmlForNetworks(), "//Datacenter[@ManagedObjectReferenceId='datacenter-2']/Network"));
            Assert.Equal(new[] { "host-1" }, StandIn.Ids(testing.GetTestInventoryXmlForHosts(), "//Datacenter[@ManagedObjectReferenceId='datacenter-1']/HostSystem"));
            Assert.Equal(new[] { "vm-2" }, StandIn.Ids(testing.GetTestInventoryXmlForVirtualMachines(), "//Datacenter[@ManagedObjectReferenceId='datacenter-2']/VirtualMachine"));

            string resourcePools = testing.GetTestInventoryXmlForResourcePools();
            Assert.Equal(new[] { "resgroup-1" }, StandIn.Ids(resourcePools, "//Datacenter[@ManagedObjectReferenceId='datacenter-1']/ResourcePool"));
            Assert.Equal(new[] { "resgroup-2" }, StandIn.Ids(resourcePools, "//Datacenter[@ManagedObjectReferenceId='datacenter-2']/ResourcePool"));
            // In this test inventory, a pool's "vm" property holds the id of a virtual machine.
            Assert.Equal("vm-2", StandIn.Property(resourcePools, "resgroup-2", "vm"));
        }

        [Fact]
        public void GetTestPerformanceXmlForVirtualMachines_ComesFromTheRecordedAnswers()
        {
            // The recorded answers are found through this process-wide variable, which is not
            // reset afterwards.
            Environment.SetEnvironmentVariable("ESXWEBSERVICE_TEST_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData"));

            // EmptyXml gives a well-formed document that holds no Sample.
            Assert.Null(StandIn.Load(testing.GetTestPerformanceXmlForVirtualMachines(VMPerformanceTestType.EmptyXml)).SelectSingleNode("//Sample"));

            XmlDocument single = StandIn.Load(testing.GetTestPerformanceXmlForVirtualMachines(VMPerformanceTestType.SingleTimestampSingleVM));
            // This address comes from the recorded answers, not from the inventory file, which
            // gives vm-4904 another address.
            Assert.Equal("10.20.30.40", ((XmlElement)single.SelectSingleNode("/Esx/Performance/Samples/Sample/VirtualMachine[@ManagedObjectReferenceId='vm-4904']")).GetAttribute("IpAddress"));
            Assert.Single(single.SelectNodes("//VirtualMachine").Cast<XmlNode>());

            XmlDocument multiple = StandIn.Load(testing.GetTestPerformanceXmlForVirtualMachines(VMPerformanceTestType.SingleTimestampMultipleVMs));
            XmlNode sample = multiple.SelectSingleNode("/Esx/Performance/Samples/Sample");
            Assert.Single(multiple.SelectNodes("//Sample").Cast<XmlNode>());
            Assert.Equal(new[] { "vm-4904", "vm-6899" }, sample.SelectNodes("VirtualMachine/@ManagedObjectReferenceId").Cast<XmlNode>().Select(id => id.Value));
            // The metrics keep the order in which they were recorded.
            Assert.Equal(new[] { "usage", "usagemhz", "ready", "idle", "system", "used", "wait", "extra" },
                         sample.SelectNodes("VirtualMachine[@ManagedObjectReferenceId='vm-4904']/Metric/@MetricKey").Cast<XmlNode>().Select(key => key.Value));
            XmlElement ready = (XmlElement)sample.SelectSingleNode("VirtualMachine[@ManagedObjectReferenceId='vm-4904']/Metric[@MetricKey='ready']");
            Assert.Equal("percent", ready.GetAttribute("Unit"));
            // The recorded cpu.ready value is already converted to a percentage.
            Assert.Equal("3.05", ready.SelectSingleNode("Value[not(@Instance)]").InnerText);

            // Numbers are written with a point where the locale's decimal separator is a comma
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so this run shows whether the output follows the
            // thread's culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                multiple = StandIn.Load(testing.GetTestPerformanceXmlForVirtualMachines(VMPerformanceTestType.SingleTimestampMultipleVMs));
            }
            finally
            {
                // The culture is restored even if the call throws, so that later work on this
                // thread does not run under de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Equal("3.05", multiple.SelectSingleNode("//VirtualMachine[@ManagedObjectReferenceId='vm-4904']/Metric[@MetricKey='ready']/Value[not(@Instance)]").InnerText);
            // The timestamp does not depend on the culture either.
            Assert.Equal(sample.Attributes["Timestamp"].Value, multiple.SelectSingleNode("//Sample/@Timestamp").Value);
        }
    }
}
