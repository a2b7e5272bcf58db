using System;
using System.Linq;
using LorleFen.Spotlight.DatasourceEsx.EsxWebService;
using Xunit;

namespace EsxWebService.Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test logs on to a session of its own.
        /// </summary>
        private readonly IEsxWebServiceInventory inventory = StandIn.Connect().Inventory;

        // The ids, in order, of the items of a type under a datacenter of the inventory XML
        private static string[] IdsUnder(string xml, string datacenterId, string type)
        {
            // The ids are sorted as strings, so "host-9" comes after "host-14" and "resgroup-8"
            // after "resgroup-18".
            return StandIn.Ids(xml, string.Format("/Esx/Inventory/Datacenter[@ManagedObjectReferenceId='{0}']/{1}", datacenterId, type)).OrderBy(id => id).ToArray();
        }

        [Fact]
        public void DataCenters_AreListedByName_WithTheirFolderInsideAnother()
        {
            string xml = inventory.DataCenters.CollectSelectedMetricsFromAllDataCenters(new[] { "name", "parent" });

            // These ids are not sorted: the order is the service's own, by datacenter name, with
            // Melbourne before Sydney.
            Assert.Equal(new[] { "datacenter-2", "datacenter-21" }, StandIn.Ids(xml, "/Esx/Inventory/" + inventory.DataCenters.GetManagedObjectReferenceType()));
            Assert.Equal("Sydney", StandIn.Property(xml, "datacenter-21", "name"));
            // datacenter-21 sits in a folder that lies inside another one, so its inventory path
            // starts with "Regions/".
            Assert.Equal("group-d10", StandIn.Property(xml, "datacenter-21", "parent"));
        }

        [Fact]
        public void Datastores_AreGroupedByDatacenter_WithTypedValues()
        {
            string xml = inventory.Datastores.CollectSelectedMetricsFromAllDatastores(new[] { "name", "summary.capacity" });
            string type = inventory.Datastores.GetManagedObjectReferenceType();

            Assert.Equal(new[] { "datastore-11", "datastore-12" }, IdsUnder(xml, "datacenter-2", type));
            Assert.Equal(new[] { "datastore-26" }, IdsUnder(xml, "datacenter-21", type));
            // Each property records the .NET type of its value, and a datastore's capacity is an
            // Int64.
            Assert.Equal("System.Int64", StandIn.Load(xml).SelectSingleNode("//Datastore/Property[Name='summary.capacity']/Type").InnerText);
        }

        [Fact]
        public void Networks_AreGroupedByDatacenter()
        {
            string xml = inventory.Networks.CollectSelectedMetricsFromAllNetworks(new[] { "name" });
            string type = inventory.Networks.GetManagedObjectReferenceType();

            Assert.Equal(new[] { "network-13" }, IdsUnder(xml, "datacenter-2", type));
            Assert.Equal(new[] { "network-27" }, IdsUnder(xml, "datacenter-21", type));
        }

        [Fact]
        public void Hosts_OfClustersAndStandAloneHosts_AreGroupedByDatacenter()
        {
            string xml = inventory.Hosts.CollectSelectedMetricsFromAllHosts(new[] { "name", "datastore" });
            string type = inventory.Hosts.GetManagedObjectReferenceType();

            Assert.Equal(new[] { "host-10", "host-14", "host-9" }, IdsUnder(xml, "datacenter-2", type));
            Assert.Equal(new[] { "host-29" }, IdsUnder(xml, "datacenter-21", type));
            // A property that holds several references gives their ids joined by commas, with no
            // spaces.
            Assert.Equal("datastore-11,datastore-12", StandIn.Property(xml, "host-9", "datastore"));
        }

        [Fact]
        public void ResourcePools_WithNestedOnes_AreGroupedByDatacenter()
        {
            string xml = inventory.ResourcePools.CollectSelectedMetricsFromAllResourcePools(new[] { "name", "parent" });
            string type = inventory.ResourcePools.GetManagedObjectReferenceType();

            Assert.Equal(new[] { "resgroup-15", "resgroup-16", "resgroup-18", "resgroup-8" }, IdsUnder(xml, "datacenter-2", type));
            Assert.Equal(new[] { "resgroup-33" }, IdsUnder(xml, "datacenter-21", type));
            // A nested pool is listed under its datacenter alongside the others, and its parent is
            // the enclosing pool.
            Assert.Equal("resgroup-15", StandIn.Property(xml, "resgroup-16", "parent"));
        }

        [Fact]
        public void VirtualMachines_ByDatacenter_LeaveOutTemplatesUnlessAsked()
        {
            IEsxWebServiceVirtualMachines vms = inventory.VirtualMachines;
            string[] paths = { "name", "summary.config.template" };
            string type = vms.GetManagedObjectReferenceType();

            // 0 sets no options, so the template vm-30 is left out.
            string xml = vms.CollectSelectedMetricsFromAllVirtualMachines(paths, 0, VirtualMachineInventoryGrouping.GroupByDatacenter);
            Assert.Equal(new[] { "vm-31", "vm-32", "vm-4904", "vm-6899" }, IdsUnder(xml, "datacenter-2", type));
            Assert.Equal(new[] { "vm-40" }, IdsUnder(xml, "datacenter-21", type));

            xml = vms.CollectSelectedMetricsFromAllVirtualMachines(paths, VirtualMachineInventoryOptions.IncludeTemplateVMs, VirtualMachineInventoryGrouping.GroupByDatacenter);
            Assert.Equal(new[] { "vm-30", "vm-31", "vm-32", "vm-4904", "vm-6899" }, IdsUnder(xml, "datacenter-2", type));
        }

        [Fact]
        public void VirtualMachines_ByDatacenterAndFolder_HoldTheirInventoryAndDisplayPaths()
        {
            string xml = inventory.VirtualMachines.CollectSelectedMetricsFromAllVirtualMachines(new[] { "name", "summary.config.template" },
                VirtualMachineInventoryOptions.ReturnInventoryPathAsAVmProperty, VirtualMachineInventoryGrouping.GroupByDatacenterAndFolder);

            // With folder grouping, a VM sits in Folder elements under its Datacenter, which sits
            // under a root Folder. Here vm-32 is two folders below group-v20.
            Assert.Equal(new[] { "vm-32" }, StandIn.Ids(xml,
                "/Esx/Folder/Datacenter[@ManagedObjectReferenceId='datacenter-2']/Folder[@ManagedObjectReferenceId='group-v20']/Folder/VirtualMachine"));
            // Templates are left out here too, because IncludeTemplateVMs is not set.
            Assert.Empty(StandIn.Ids(xml, "//VirtualMachine[@ManagedObjectReferenceId='vm-30']"));
            // The InventoryPath escapes a slash inside a name as "%2f", while the DisplayPath
            // keeps the slash and drops the "vm" folder.
            Assert.Equal("Melbourne/vm/Web/app%2ftest", StandIn.Property(xml, "vm-31", "InventoryPath"));
            Assert.Equal("Melbourne/Web/app/test", StandIn.Property(xml, "vm-31", "DisplayPath"));
            Assert.Equal("Regions/Sydney/vm/sydapp01", StandIn.Property(xml, "vm-40", "InventoryPath"));
            Assert.Equal("Melbourne/vm/db01", StandIn.Property(xml, "vm-6899", "InventoryPath"));
        }

        [Fact]
        public void VirtualMachines_ByDatacenter_RefuseTheInventoryPathOption()
        {
            // The inventory path is given only with folder grouping.
            Assert.Throws<ApplicationException>(() => inventory.VirtualMachines.CollectSelectedMetricsFromAllVirtualMachines(new[] { "name" },
                VirtualMachineInventoryOptions.ReturnInventoryPathAsAVmProperty, VirtualMachineInventoryGrouping.GroupByDatacenter));
        }

        [Fact]
        public void GetMacAddressesOfVirtualMachine_ListsItsNetworkCardsOnly()
        {
            // Only the network cards' MAC addresses are given, joined by commas.
            Assert.Equal("00:50:56:9a:00:01,00:50:56:9a:00:02", inventory.VirtualMachines.GetMacAddressesOfVirtualMachine("vm-4904"));
        }

        [Fact]
        public void FindByInventoryPathAndReturnMorId_FindsTheObjectOrNothing()
        {
            Assert.Equal("vm-31", inventory.FindByInventoryPathAndReturnMorId("Melbourne/vm/Web/app%2ftest"));
            Assert.Equal("vm-40", inventory.FindByInventoryPathAndReturnMorId("Regions/Sydney/vm/sydapp01"));
            // A path that resolves to nothing gives an empty string, not null. Here the name
            // exists, but under the other datacenter.
            Assert.Equal("", inventory.FindByInventoryPathAndReturnMorId("Melbourne/vm/sydapp01"));
        }
    }
}
