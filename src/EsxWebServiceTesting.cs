/*
 * Builds canned ESX inventory and performance data for tests, exposed as extension methods on
 * EsxWebService. Private Create* helpers each build one ObjectContent from a
 * ManagedObjectReference plus a DynamicProperty set. The GetTestInventoryXmlFor* methods place
 * those records under datacenter nodes of an EsxWebServiceXmlInventory and serialize it. Links
 * between fixtures (VMs and hosts to datastores and networks, pools to VMs) come from calling the
 * matching Create* helper again and keeping only its obj, so ids such as "datastore-1" agree
 * across records. The performance methods load recorded ESX answers from XML files under
 * TestDataFolder and pass them through EsxWebServiceVMPerformanceMonitor, either directly or
 * against Moq mocks of the private service interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using LorleFen.Spotlight.DatasourceEsx;
using Vim25Api;
using LorleFen.Spotlight.DatasourceEsx.EsxWebService;
using Moq;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    /// <summary>
    /// Static holder for the extension methods; every public member takes the EsxWebService as its
    /// this parameter so test code can call them on a service instance.
    /// </summary>
    internal static class EsxWebServiceTesting 
    {
        #region Exceptions

        /// <summary>
        /// Raises an ApplicationException carrying the given message, so test code can force a
        /// failure path through a service instance.
        /// </summary>
        public static void ThrowException(this EsxWebService esxWebService, string exceptionMessage)
        {
            throw new ApplicationException(exceptionMessage);
        }

        #endregion

        #region Miscellaneous Extension Methods

        /// <summary>
        /// Passes the message straight to the service's WriteTrace, so tests can write into the
        /// service's own trace output.
        /// </summary>
        public static void AddToTrace(this EsxWebService esxWebService, string message)
        {
            esxWebService.WriteTrace(message);
        }

        #endregion

        #region Inventory Extension Methods

        #region CreateObjectContent Helper Methods

        /// <summary>
        /// Datacenter record with a single "name" property; morId becomes the reference's Value,
        /// and the reference type is the name of the Datacenter enum member, taken from ToString.
        /// </summary>
        private static ObjectContent CreateDatacenter(string morId, string name)
        {
            ManagedObjectReference moRef = new ManagedObjectReference();
            moRef.type = EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter.ToString();
            moRef.Value = morId;
            ObjectContent objectContent = new ObjectContent();
            objectContent.obj = moRef;

            // The value keeps its CLR type (string here), which AppendObjectContentProperty later
            // writes into the Type element.
            DynamicProperty propName = new DynamicProperty() { name = "name", val = name };
            objectContent.propSet = new DynamicProperty[] { propName };
            
            return objectContent;
        }

        /// <summary>
        /// Datastore record whose six property names all carry the "summary." prefix; accessible is
        /// stored as a bool and capacity and freeSpace as longs, so those CLR types reach the XML
        /// Type element.
        /// </summary>
        private static ObjectContent CreateDatastore(
            string morId, string name, string type, string url, bool accessible, long capacity, long freeSpace)
        {
            ManagedObjectReference moRef = new ManagedObjectReference();
            moRef.type = EsxWebServiceConstants.ManagedObjectReferenceType.Datastore.ToString();
            moRef.Value = morId;

            ObjectContent objectContent = new ObjectContent()
            {
                obj = moRef,
                propSet = new DynamicProperty[] {
                    new DynamicProperty() { name = "summary.name", val = name },
                    new DynamicProperty() { name = "summary.type", val = type },
                    new DynamicProperty() { name = "summary.url", val = url },
                    new DynamicProperty() { name = "summary.accessible", val = accessible },
                    new DynamicProperty() { name = "summary.capacity", val = capacity },
                    new DynamicProperty() { name = "summary.freeSpace", val = freeSpace }}
            };

            return objectContent;
        }

        /// <summary>
        /// First datastore fixture with id "datastore-1"; CreateVirtualMachine1 and the host-1
        /// fixture reuse its obj, which is how they point at it.
        /// </summary>
        private static ObjectContent CreateDatastore1()
        {
            string morId = "datastore-1";
            string name = "SHAREDHA";
            string type = "VMFS";
            string url = "sanfs://storage1.example/";
            bool accessible = true;
            long capacity = 123456789;
            long freeSpace = 54321;

            return CreateDatastore(morId, name, type, url, accessible, capacity, freeSpace);
        }

        /// <summary>
        /// Second datastore fixture with id "datastore-2", marked not accessible; VM 2 and host-2
        /// refer to it by that id.
        /// </summary>
        private static ObjectContent CreateDatastore2()
        {
            string morId = "datastore-2";
            string name = "esx4-raid5";
            string type = "NFS";
            string url = "netfs://storage2.example/";
            bool accessible = false;
            long capacity = 11223344;
            long freeSpace = 55667788;

            return CreateDatastore(morId, name, type, url, accessible, capacity, freeSpace);
        }

        /// <summary>
        /// Network record with only summary.name and a bool summary.accessible.
        /// </summary>
        private static ObjectContent CreateNetwork(string morId, string name, bool accessible)
        {
            ManagedObjectReference moRef = new ManagedObjectReference();
            moRef.type = EsxWebServiceConstants.ManagedObjectReferenceType.Network.ToString();
            moRef.Value = morId;

            ObjectContent objectContent = new ObjectContent()
            {
                obj = moRef,
                propSet = new DynamicProperty[] {
                    new DynamicProperty() { name = "summary.name", val = name },
                    new DynamicProperty() { name = "summary.accessible", val = accessible }}
            };

            return objectContent;
        }

        /// <summary>
        /// Network "network-1", not accessible; vm-1 and host-1 refer to it.
        /// </summary>
        private static ObjectContent CreateNetwork1()
        {
            string morId = "network-1";
            string name = "VM Network";
            bool accessible = false;

            return CreateNetwork(morId, name, accessible);
        }

        /// <summary>
        /// Network "network-2", accessible; vm-2 and host-2 refer to it.
        /// </summary>
        private static ObjectContent CreateNetwork2()
        {
            string morId = "network-2";
            string name = "High Availability Network";
            bool accessible = true;

            return CreateNetwork(morId, name, accessible);
        }

        /// <summary>
        /// Resource pool record; the "vm" property holds an array of VM references, which the XML
        /// writer flattens into one comma-separated id list.
        /// </summary>
        private static ObjectContent CreateResourcePool(string morId, string name, string overallStatus,
            ManagedObjectReference[] virtualMachines)
        {
            ManagedObjectReference moRef = new ManagedObjectReference();
            moRef.type = EsxWebServiceConstants.ManagedObjectReferenceType.ResourcePool.ToString();
            moRef.Value = morId;

            ObjectContent objectContent = new ObjectContent()
            {
                obj = moRef,
                propSet = new DynamicProperty[] {
                    new DynamicProperty() { name = "name", val = name },
                    new DynamicProperty() { name = "overallStatus", val = overallStatus },
                    new DynamicProperty() { name = "vm", val = virtualMachines }}
            };

            return objectContent;
        }

        private static ObjectContent CreateResourcePool1()
        {
            string morId = "resgroup-1";
            string name = "Resources";
            string overallStatus = "green";
            // A whole VM record is built just to take its obj, so the pool refers to "vm-1" with
            // the VirtualMachine reference type.
            ManagedObjectReference[] virtualMachines = new ManagedObjectReference[] { CreateVirtualMachine1().obj };

            return CreateResourcePool(morId, name, overallStatus, virtualMachines);
        }

        private static ObjectContent CreateResourcePool2()
        {
            string morId = "resgroup-2";
            string name = "Test Pool";
            string overallStatus = "yellow";
            // Same pattern as pool 1, so this pool refers to "vm-2".
            ManagedObjectReference[] virtualMachines = new ManagedObjectReference[] { CreateVirtualMachine2().obj };

            return CreateResourcePool(morId, name, overallStatus, virtualMachines);
        }

        /// <summary>
        /// Host record; datastores and networks are reference arrays, written as comma-separated
        /// ids, and hz is an int, so callers must keep it within int range.
        /// </summary>
        private static ObjectContent CreateHost(string morId, string name, 
            string overallStatus, int numCpuCores, int hz,
            ManagedObjectReference[] datastores, ManagedObjectReference[] networks)
        {
            ManagedObjectReference moRef = new ManagedObjectReference();
            moRef.type = EsxWebServiceConstants.ManagedObjectReferenceType.HostSystem.ToString();
            moRef.Value = morId;

            ObjectContent objectContent = new ObjectContent()
            {
                obj = moRef,
                propSet = new DynamicProperty[] {
                    new DynamicProperty() { name = "name", val = name },
                    new DynamicProperty() { name = "overallStatus", val = overallStatus },
                    new DynamicProperty() { name = "hardware.cpuInfo.numCpuCores", val = numCpuCores },
                    new DynamicProperty() { name = "hardware.cpuInfo.hz", val = hz },
                    new DynamicProperty() { name = "datastore", val = datastores },
                    new DynamicProperty() { name = "network", val = networks }
                }
            };

            return objectContent;
        }

        /// <summary>
        /// VM record that includes the guest DNS name and IP address; host is passed as a plain
        /// string, so summary.runtime.host is written as a string value and not as a reference.
        /// </summary>
        private static ObjectContent CreateVirtualMachine(string morId, string name, string dnsName,
            string ipAddress, int overallCpuUsage, string overallStatus,
            int numCpu, int memorySizeMB, string host,
            ManagedObjectReference[] datastores, ManagedObjectReference[] networks)
        {
            ManagedObjectReference moRef = new ManagedObjectReference();
            moRef.type = EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine.ToString();
            moRef.Value = morId;

            ObjectContent objectContent = new ObjectContent()
            {
                obj = moRef,
                propSet = new DynamicProperty[] {
                    new DynamicProperty() { name = "name", val = name },
                    new DynamicProperty() { name = "guest.hostName", val = dnsName },
                    new DynamicProperty() { name = "guest.ipAddress", val = ipAddress },
                    new DynamicProperty() { name = "summary.quickStats.overallCpuUsage", val = overallCpuUsage },
                    new DynamicProperty() { name = "summary.overallStatus", val = overallStatus },
                    new DynamicProperty() { name = "summary.config.numCpu", val = numCpu },
                    new DynamicProperty() { name = "summary.config.memorySizeMB", val = memorySizeMB },
                    new DynamicProperty() { name = "summary.runtime.host", val = host },
                    new DynamicProperty() { name = "datastore", val = datastores },
                    new DynamicProperty() { name = "network", val = networks }
                }
            };

            return objectContent;
        }

        /// <summary>
        /// Overload with no guest properties; records built here have no guest.hostName or
        /// guest.ipAddress, so readers of the XML must handle those being absent.
        /// </summary>
        private static ObjectContent CreateVirtualMachine(string morId, string name,
           int overallCpuUsage, string overallStatus,
           int numCpu, int memorySizeMB, string host,
           ManagedObjectReference[] datastores, ManagedObjectReference[] networks)
        {
            ManagedObjectReference moRef = new ManagedObjectReference();
            moRef.type = EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine.ToString();
            moRef.Value = morId;

            ObjectContent objectContent = new ObjectContent()
            {
                obj = moRef,
                propSet = new DynamicProperty[] {
                    new DynamicProperty() { name = "name", val = name },
                    new DynamicProperty() { name = "summary.quickStats.overallCpuUsage", val = overallCpuUsage },
                    new DynamicProperty() { name = "summary.overallStatus", val = overallStatus },
                    new DynamicProperty() { name = "summary.config.numCpu", val = numCpu },
                    new DynamicProperty() { name = "summary.config.memorySizeMB", val = memorySizeMB },
                    new DynamicProperty() { name = "summary.runtime.host", val = host },
                    new DynamicProperty() { name = "datastore", val = datastores },
                    new DynamicProperty() { name = "network", val = networks }
                }
            };

            return objectContent;
        }

        /// <summary>
        /// VM "vm-1" on "host-1", linked to datastore-1 and network-1, built with the overload that
        /// carries guest DNS and IP values.
        /// </summary>
        private static ObjectContent CreateVirtualMachine1()
        {
            string morId = "vm-1";
            string name = "testvm045 (Test box)";
            string dnsName = "testvm045.corp.example";
            string ipAddress = "10.20.45.2";
            int overallCpuUsage = 20;
            string overallStatus = "green";
            int numCpu = 2;
            int memorySizeMB = 4096;
            string host = "host-1";
            ManagedObjectReference[] datastores = new ManagedObjectReference[] { CreateDatastore1().obj };
            ManagedObjectReference[] networks = new ManagedObjectReference[] { CreateNetwork1().obj };

            return CreateVirtualMachine(morId, name, dnsName,
            ipAddress, overallCpuUsage, overallStatus,
            numCpu, memorySizeMB, host,
            datastores, networks);
            
        }

        /// <summary>
        /// VM "vm-2" on "host-2", linked to datastore-2 and network-2, built with the shorter
        /// overload, so it has no guest properties.
        /// </summary>
        private static ObjectContent CreateVirtualMachine2()
        {
            string morId = "vm-2";
            string name = "testvm112 (Test XP32)";
            int overallCpuUsage = 0;
            string overallStatus = "grey";
            int numCpu = 4;
            int memorySizeMB = 2048;
            string host = "host-2";
            ManagedObjectReference[] datastores = new ManagedObjectReference[] { CreateDatastore2().obj };
            ManagedObjectReference[] networks = new ManagedObjectReference[] { CreateNetwork2().obj };

            return CreateVirtualMachine(morId, name, 
                overallCpuUsage, overallStatus,
                numCpu, memorySizeMB, host,
                datastores, networks);

        }

        #endregion

        /// <summary>
        /// Four datacenters with no children; each AppendDatacenter call adds one datacenter node
        /// to the inventory.
        /// </summary>
        public static string GetTestInventoryXmlForDatacenters(this EsxWebService esxWebService)
        {
            EsxWebServiceXmlInventory inventory = new EsxWebServiceXmlInventory();

            inventory.AppendDatacenter(CreateDatacenter("datacenter-1", "MELBOURNE"));
            inventory.AppendDatacenter(CreateDatacenter("datacenter-2", "SYDNEY"));
            inventory.AppendDatacenter(CreateDatacenter("datacenter-3", "CANBERRA"));
            inventory.AppendDatacenter(CreateDatacenter("datacenter-4", "PERTH"));

            return inventory.ToXmlString();
        }
        
        /// <summary>
        /// AppendDatacenter returns the new datacenter node, and that node becomes the parent for
        /// the records added after it; datastore-1 goes under datacenter-1 and datastore-2 under
        /// datacenter-2.
        /// </summary>
        public static string GetTestInventoryXmlForDatastores(this EsxWebService esxWebService)
        {
            EsxWebServiceXmlInventory inventory = new EsxWebServiceXmlInventory();

            XmlNode datacenter1Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-1", "MELBOURNE"));
            XmlNode datacenter2Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-2", "SYDNEY"));

            ObjectContent[] objectContentArray = new ObjectContent[] { CreateDatastore1() };
            inventory.AppendObjectContentArray(objectContentArray, datacenter1Node);

            objectContentArray = new ObjectContent[] { CreateDatastore2() };
            inventory.AppendObjectContentArray(objectContentArray, datacenter2Node);

            return inventory.ToXmlString();
        }

        /// <summary>
        /// Same two-datacenter layout as the datastore test, holding network-1 and network-2.
        /// </summary>
        public static string GetTestInventoryXmlForNetworks(this EsxWebService esxWebService)
        {
            EsxWebServiceXmlInventory inventory = new EsxWebServiceXmlInventory();

            XmlNode datacenter1Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-1", "MELBOURNE"));
            XmlNode datacenter2Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-2", "SYDNEY"));

            ObjectContent[] objectContentArray = new ObjectContent[] { CreateNetwork1() };
            inventory.AppendObjectContentArray(objectContentArray, datacenter1Node);

            objectContentArray = new ObjectContent[] { CreateNetwork2() };
            inventory.AppendObjectContentArray(objectContentArray, datacenter2Node);

            return inventory.ToXmlString();
        }

        /// <summary>
        /// Same two-datacenter layout, with one host under each datacenter.
        /// </summary>
        public static string GetTestInventoryXmlForHosts(this EsxWebService esxWebService)
        {
            EsxWebServiceXmlInventory inventory = new EsxWebServiceXmlInventory();

            XmlNode datacenter1Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-1", "MELBOURNE"));
            XmlNode datacenter2Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-2", "SYDNEY"));
            
            ObjectContent[] objectContentArray;

            // host-1 has 2 cores; the hz value 1994999676 is below the int limit of 2147483647, so
            // it fits the int parameter.
            objectContentArray = new ObjectContent[] { 
                CreateHost("host-1", "host601702.corp.example", "green", 2, 1994999676, 
                    new ManagedObjectReference[] { CreateDatastore1().obj }, 
                    new ManagedObjectReference[] { CreateNetwork1().obj }) };
            inventory.AppendObjectContentArray(objectContentArray, datacenter1Node);

            // host-2 has 4 cores and the same clock value, and is linked to datastore-2 and
            // network-2.
            objectContentArray = new ObjectContent[] { 
                CreateHost("host-2", "esxhost02.corp.example", "green", 4, 1994999676, 
                    new ManagedObjectReference[] { CreateDatastore2().obj }, 
                    new ManagedObjectReference[] { CreateNetwork2().obj }) };
            inventory.AppendObjectContentArray(objectContentArray, datacenter2Node);

            return inventory.ToXmlString();
        }

        /// <summary>
        /// Same two-datacenter layout, with resource pool 1 (holding vm-1) and pool 2 (holding
        /// vm-2).
        /// </summary>
        public static string GetTestInventoryXmlForResourcePools(this EsxWebService esxWebService)
        {
            EsxWebServiceXmlInventory inventory = new EsxWebServiceXmlInventory();

            XmlNode datacenter1Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-1", "MELBOURNE"));
            XmlNode datacenter2Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-2", "SYDNEY"));

            ObjectContent[] objectContentArray = new ObjectContent[] { CreateResourcePool1() };
            inventory.AppendObjectContentArray(objectContentArray, datacenter1Node);

            objectContentArray = new ObjectContent[] { CreateResourcePool2() };
            inventory.AppendObjectContentArray(objectContentArray, datacenter2Node);

            return inventory.ToXmlString();
        }

        /// <summary>
        /// Same two-datacenter layout, with vm-1 under datacenter-1 and vm-2 under datacenter-2.
        /// </summary>
        public static string GetTestInventoryXmlForVirtualMachines(this EsxWebService esxWebService)
        {
            EsxWebServiceXmlInventory inventory = new EsxWebServiceXmlInventory();

            XmlNode datacenter1Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-1", "MELBOURNE"));
            XmlNode datacenter2Node = inventory.AppendDatacenter(CreateDatacenter("datacenter-2", "SYDNEY"));

            ObjectContent[] objectContentArray;

            objectContentArray = new ObjectContent[] { CreateVirtualMachine1() };
            inventory.AppendObjectContentArray(objectContentArray, datacenter1Node);

            objectContentArray = new ObjectContent[] { CreateVirtualMachine2() };
            inventory.AppendObjectContentArray(objectContentArray, datacenter2Node);
            
            return inventory.ToXmlString();
        }

        #endregion

        #region Performance Extension Methods

        /// <summary>
        /// The folder of the recorded ESX answers that the performance test XML is made from: the environment variable
        /// ESXWEBSERVICE_TEST_DATA where it is set
        /// </summary>
        private static string TestDataFolder
        {
            // The environment variable wins when it is set; otherwise a fixed folder is used.
            // Path.Combine accepts the folder with or without a trailing separator.
            get { return Environment.GetEnvironmentVariable("ESXWEBSERVICE_TEST_DATA") ?? @"C:\Monitor Suite\4\DDK\Plugins\DatasourceESX\7.5\Test\"; }
        }

        /// <summary>
        /// Creates an in memory performance XML document for VMs based upon test data passed as inputs
        /// </summary>
        /// <param name="esxWebService">*EsxWebService instance</param>
        /// <param name="vmTestType">*The type of VM performance test to do</param>
        /// <returns>*an in memory performance XML document</returns>
        public static string GetTestPerformanceXmlForVirtualMachines(this EsxWebService esxWebService, 
            VMPerformanceTestType vmTestType)
        {
            string fileName;
            string xml;
            PerfEntityMetricBase[] perfEntityMetricBaseArray;
            EsxWebServiceVMPerformanceMonitor vmPerfMonitor;

            DatacenterInventoryItemsVM vms;
            Dictionary<int, PerfCounterInfo> esxPerfCounterInfoHash;
            PerfCounterInfo[] esxPerfCounterInfoArray;
                        
            // Only EmptyXml and the two single-timestamp types are handled; any other value
            // reaches the default branch.
            switch (vmTestType)
            {
                case VMPerformanceTestType.EmptyXml:

                    // Returns the bare template of a new EsxWebServiceXmlPerformance and reads no
                    // test file.
                    return new EsxWebServiceXmlPerformance().ToXmlString();
                    
                case VMPerformanceTestType.SingleTimestampSingleVM:
                case VMPerformanceTestType.SingleTimestampMultipleVMs:

                    // The file name is built from the enum name, so SingleTimestampSingleVM reads
                    // "EsxPerformance[SingleTimestampSingleVM].xml" from TestDataFolder;
                    // File.ReadAllText throws if that file is missing.
                    fileName = Path.Combine(TestDataFolder, string.Format(
                        "EsxPerformance[{0}].xml", vmTestType.ToString()));

                    xml = File.ReadAllText(fileName);
                    perfEntityMetricBaseArray = new EsxWebServiceXmlTesting().XmlToPerfEntityMetricArray(xml);

                    // The monitor gets null in place of a service; on this path it receives
                    // counters, inventory and metrics directly from the test and is never asked to
                    // query anything.
                    vmPerfMonitor = new EsxWebServiceVMPerformanceMonitor(null);
                    vms = new DatacenterInventoryItemsVM();
                    // The dictionary key is the id the inventory is stored under; the entry's
                    // InventoryItem is the vm-1 reference, and its IpAddress and DnsName are set
                    // separately from that record.
                    vms.Add("vm-4904", new DatacenterInventoryItemVM() 
                        { 
                            Datacenter = CreateDatacenter("datacenter-1", "MELBOURNE").obj, 
                            InventoryItem = CreateVirtualMachine1().obj, 
                            IpAddress = "10.20.30.40", 
                            DnsName = "testvm045.corp.example" 
                        });

                    // The multiple-VM case adds a second entry under another key, with the same
                    // datacenter and VM reference but a different IP and DNS name.
                    if (vmTestType == VMPerformanceTestType.SingleTimestampMultipleVMs)
                    {
                        vms.Add("vm-6899", new DatacenterInventoryItemVM()
                        {
                            Datacenter = CreateDatacenter("datacenter-1", "MELBOURNE").obj,
                            InventoryItem = CreateVirtualMachine1().obj,
                            IpAddress = "10.20.30.41",
                            DnsName = "testvm046.corp.example"
                        });
                    }

                    // Eight cpu counters are registered, each with a stats type and rollup type. A
                    // recorded counter is kept below only when all four parts, group, name, stats
                    // type and rollup type, match one of these.
                    vmPerfMonitor.AddCounter("cpu", "usage", PerfStatsType.rate, PerfSummaryType.average, false);
                    vmPerfMonitor.AddCounter("cpu", "usagemhz", PerfStatsType.rate, PerfSummaryType.average, false);
                    vmPerfMonitor.AddCounter("cpu", "ready", PerfStatsType.delta, PerfSummaryType.summation, true);
                    vmPerfMonitor.AddCounter("cpu", "idle", PerfStatsType.delta, PerfSummaryType.summation, false);
                    vmPerfMonitor.AddCounter("cpu", "system", PerfStatsType.delta, PerfSummaryType.summation, false);
                    vmPerfMonitor.AddCounter("cpu", "used", PerfStatsType.delta, PerfSummaryType.summation, false);
                    vmPerfMonitor.AddCounter("cpu", "wait", PerfStatsType.delta, PerfSummaryType.summation, false);
                    vmPerfMonitor.AddCounter("cpu", "extra", PerfStatsType.delta, PerfSummaryType.summation, false);

                    // The lookup maps each counter's numeric key to its PerfCounterInfo. It is
                    // filled only with recorded counters whose hash is found in
                    // vmPerfMonitor.PerformanceCounters, so unregistered counters in the file are
                    // dropped; Dictionary.Add throws if the file repeats a key.
                    esxPerfCounterInfoHash = new Dictionary<int, PerfCounterInfo>();
                    esxPerfCounterInfoArray = CreateEsxPerformanceMonitorPerformanceCounters();

                    foreach (PerfCounterInfo pci in esxPerfCounterInfoArray)
                    {
                        // The hash is built from the recorded group key, name key, stats type and
                        // rollup type, so it can be compared with the keys of the registered
                        // counters.
                        string performanceCounterHash = vmPerfMonitor.CreatePerformanceCounterHash(
                            pci.groupInfo.key,
                            pci.nameInfo.key,
                            pci.statsType,
                            pci.rollupType);

                        if (vmPerfMonitor.PerformanceCounters.ContainsKey(performanceCounterHash))
                        {
                            esxPerfCounterInfoHash.Add(pci.key, pci);
                        }
                    }

                    // The monitor combines the VM inventory, the recorded metric series and the
                    // filtered counter lookup into the performance XML string.
                    return vmPerfMonitor.GetPerformanceXml(vms, perfEntityMetricBaseArray, esxPerfCounterInfoHash);
                    
                default:

                        // Any unsupported test type throws, and the message names both the type
                        // and the current method.
                        throw new ApplicationException(string.Format(
                        "A vmTestType of {0} is not supported in method {1}.",
                        vmTestType.ToString(), EsxWebServiceUtilities.GetCurrentMethodName()));
            }
        }
        
        /// <summary>
        /// Creates an in memory performance XML document for VMs based upon test data passed as inputs
        /// </summary>
        /// <param name="esxWebService">*EsxWebService instance</param>
        /// <param name="vmTestType">*The type of VM performance test to do</param>
        /// <returns>*an in memory performance XML document</returns>
        public static string GetTestPerformanceXmlForVirtualMachines2(this EsxWebService esxWebService, 
            VMPerformanceTestType vmTestType)
        {
            // The string returned at the end is this document's XML; EmptyXml returns it
            // unchanged.
            EsxWebServiceXmlPerformance xmlPerformance = new EsxWebServiceXmlPerformance();
            
            switch (vmTestType)
            {
                case VMPerformanceTestType.SingleTimestampSingleVM:
                    #region SingleTimestampSingleVM
                    
                    // Strict behaviour is not requested, so members of these mocks that are not
                    // set up return default values.
                    Mock<IEsxWebServicePrivate> mockEsxWebServicePrivate = new Mock<IEsxWebServicePrivate>();
                    Mock<IVMPerformanceMonitorExternalEventHandler> mockVMPerformanceMonitorExternalEventHandler 
                        = new Mock<IVMPerformanceMonitorExternalEventHandler>();

                    // The monitor is built with the mock service and one cpu "usage" counter
                    // (rate, average); the mock event handler is attached before MonitorVMs runs.
                    IEsxWebServiceVMPerformanceMonitor vmPerfMonitor = new EsxWebServiceVMPerformanceMonitor(mockEsxWebServicePrivate.Object);
                    vmPerfMonitor.AddCounter("cpu", "usage", IEsxWebServicePerformanceCounterStatsType.rate,
                        IEsxWebServicePerformanceCounterRollupType.average, false);
                    vmPerfMonitor.SetExternalEventHandler(mockVMPerformanceMonitorExternalEventHandler.Object);

                    //Set up the mock esxWebService object
                    mockEsxWebServicePrivate.Setup(web => web.InventoryPrivate.VirtualMachinesPrivate.GetVMs(It.IsAny<string[]>())).Returns<string[]>(
                        (vms) =>
                        {
                            DatacenterInventoryItemsVM vmInventory = new DatacenterInventoryItemsVM();

                            foreach (string vm in vms)
                            {
                                vmInventory.Add(vm,
                                    new DatacenterInventoryItemVM()
                                    {
                                        Datacenter = new ManagedObjectReference { 
                                            type = EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter.ToString(), 
                                            Value = "Datacenter-1" },
                                        InventoryItem = new ManagedObjectReference { 
                                            type = EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine.ToString(), 
                                            Value = vm },
                                        IpAddress = "1.2.3.4",
                                        DnsName = vm + ".corp.example"
                                    });
                            }

                            return vmInventory;
                        }
                    );

                    // Moq builds proxies of these concrete classes; their Object instances are
                    // only handed back by the setups below.
                    Mock<ManagedObjectReference> mockManagedObjectReference = new Mock<ManagedObjectReference>();
                    
                    Mock<ServiceContent> mockServiceContent = new Mock<ServiceContent>();

                    // Counter info and metric ids come from the recorded files, so the mocked
                    // service returns real-looking counter definitions.
                    PerfCounterInfo[] mockPerfCounterInfoArray = CreateEsxPerformanceMonitorPerformanceCounters();
                    PerfMetricId[] mockPerfMetricIdArray = CreateEsxPerformanceMonitorMetrics();
                    // An empty array, so every performance query made through the mock returns no
                    // metric series.
                    PerfEntityMetricBase[] mockPerfEntityMetricBaseArray = new PerfEntityMetricBase[] {};
                    
                    mockEsxWebServicePrivate.Setup(web => web.ServiceContent).Returns(mockServiceContent.Object);
                    mockEsxWebServicePrivate.Setup(web => web.PerformanceManager).Returns(mockManagedObjectReference.Object);
                    
                    // Each setup uses It.IsAny, so the canned array comes back whatever entity,
                    // time or interval the monitor passes.
                    mockEsxWebServicePrivate.Setup(web => web.GetPerformanceMonitorCounters()).Returns(mockPerfCounterInfoArray);
                    mockEsxWebServicePrivate.Setup(web => web.GetPerformanceMetricIdsForVirtualMachine(It.IsAny<ManagedObjectReference>(), It.IsAny<DateTime?>(), It.IsAny<int>())).Returns(mockPerfMetricIdArray);
                    mockEsxWebServicePrivate.Setup(web => web.QueryPerformance(It.IsAny<PerfQuerySpec[]>())).Returns(mockPerfEntityMetricBaseArray);
                                        
                    // The VM ids are given as one comma-separated string.
                    vmPerfMonitor.MonitorVMs("vm-1, vm-2");

                    #endregion

                    break;

                // EmptyXml does no monitoring and falls through to return the empty template.
                case VMPerformanceTestType.EmptyXml:

                    break;
                    
                default:

                    // Any other test type throws, naming the type and the method.
                    throw new ApplicationException("Unsupported vmTestType of \"" + vmTestType.ToString() + 
                        "\" in " + EsxWebServiceUtilities.GetCurrentMethodName());
            }

            return xmlPerformance.ToXmlString();
        }

        /// <summary>
        /// Reads the recorded counter definitions from EsxPerfCounterInfo.xml in TestDataFolder;
        /// used by both the direct and the mocked performance paths, and throws if the file is
        /// missing.
        /// </summary>
        private static PerfCounterInfo[] CreateEsxPerformanceMonitorPerformanceCounters()
        {
            string fileName = Path.Combine(TestDataFolder, "EsxPerfCounterInfo.xml");

            string xml = File.ReadAllText(fileName);
            return new EsxWebServiceXmlTesting().XmlToPerfCounterInfoArray(xml);
        }

        /// <summary>
        /// Reads the recorded metric ids from EsxPerfMetricIds.xml; only the mocked path uses them,
        /// as the canned result of GetPerformanceMetricIdsForVirtualMachine.
        /// </summary>
        private static PerfMetricId[] CreateEsxPerformanceMonitorMetrics()
        {
            string fileName = Path.Combine(TestDataFolder, "EsxPerfMetricIds.xml");

            string xml = File.ReadAllText(fileName);
            return new EsxWebServiceXmlTesting().XmlToPerfMetricIdArray(xml);
        }
                
        #endregion
    }
}
