using System;
using System.Web.Services.Protocols;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    ///<summary>
    ///The IEsxWebServiceFactory interface. This is used to create an instance of the
    ///EsxWebService to get information from a VMware ESX / Infrastructure 3 server or
    ///a VirtualCenter server.
    ///</summary>
    [Guid("821FC2BF-A067-4539-B749-35A2703A20FE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceFactory
    {
        ///<summary>
        ///Create a new instance of the EsxWebService COM component.
        ///</summary>
        IEsxWebService CreateEsxWebService();
    }

    ///<summary>
    ///The main IEsxWebService interface.
    ///</summary>
    [Guid("56D5AF0B-5E5E-4adf-917D-A776BBE04878")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebService
    {
        ///<summary>
        ///Log on to a VMware Esx / Infrastructure 3 server.
        ///</summary>
        void Connect(string EsxWebServiceUrl, string EsxWebServiceLogonUserName, string EsxWebServiceLogonUserPassword);

        ///<summary>
        ///Determine if the object has logged onto a VMware Esx / Infrastructure 3 server.
        ///</summary>
        bool Connected { get; }

        /// <summary>
        /// Empty string when not connected.
        /// </summary>
        string EsxWebServiceLogonUserName { get; }

        /// <summary>
        /// Empty string when Connect has not set a service.
        /// </summary>
        string EsxWebServiceLogonURL { get; }

        ///<summary>
        ///Log off from the VMware Esx / Infrastructure 3 server.
        ///</summary>
        void Disconnect();

        ///<summary>
        ///Set tracing on or off. Specify the name of the trace file to use.
        ///</summary>
        void SetTracing(bool tracingEnabled, string traceFileName);

        ///<summary>
        ///Get the time the current session was logged in.
        ///</summary>
        DateTime GetLoginTime();

        ///<summary>
        ///Access the Inventory object to read inventory information.
        ///</summary>
        IEsxWebServiceInventory Inventory { get; }

        ///<summary>
        ///Access the Testing object, which has methods to generate test XML and to throw exceptions.
        ///</summary>
        IEsxWebServiceTesting Testing { get; }
    }

    /// <summary>
    /// The interfaces here derive only from IUnknown, so COM clients bind by Guid and member order.
    /// Keep each Guid, keep member order, and add new members only at the end.
    /// </summary>
    [Guid("CE46EF2E-E667-4e8f-B177-244C200FAD41")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceInventory
    {
        IEsxWebServiceDataCenters DataCenters { get; }
        IEsxWebServiceVirtualMachines VirtualMachines { get; }
        IEsxWebServiceHosts Hosts { get; }
        IEsxWebServiceDatastores Datastores { get; }
        IEsxWebServiceNetworks Networks { get; }
        IEsxWebServiceResourcePools ResourcePools { get; }

        string FindByInventoryPathAndReturnMorId(string inventoryPath);
    }

    /// <summary>
    /// The internal interfaces expose Vim25Api types and are not COM-visible. Code reaches them by
    /// casting, as EsxWebService.InventoryPrivate does with "as".
    /// </summary>
    internal interface IEsxWebServiceInventoryPrivate
    {
        IEsxWebServiceVirtualMachinesPrivate VirtualMachinesPrivate { get; }

        Vim25Api.ManagedObjectReference FindByInventoryPath(string inventoryPath);
    }

    [Guid("087B52C0-581B-456b-8A72-3CEBC778517A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceDataCenters
    {
        ///<summary>
        ///Returns the VMware datacenter managed object reference type.
        ///</summary>
        string GetManagedObjectReferenceType();
        ///<summary>
        ///Retrieves the properties you request for all datacenters in the inventory. All requested
        ///properties are returned as strings. Array type properties (such as network) will be returned
        ///in XML.
        ///For more information about VMware datacenter objects and properties,
        ///see the VMware API documentation.
        ///</summary>
        string CollectSelectedMetricsFromAllDataCenters(string[] propertySpecPath);
    }

    [Guid("A502B6BE-5A6F-4a91-9A8A-8373671E5077")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceVirtualMachines
    {
        ///<summary>
        ///Returns the VMware virtual machine managed object reference type.
        ///</summary>
        string GetManagedObjectReferenceType();
        ///<summary>
        ///Retrieves the properties you request for all virtual machines in all datacenters in the inventory.
        ///The options argument allows you to request (for example) that the dynamicProperty.inventoryPath
        ///property be returned.
        ///The grouping argument allows you to specify if IsTemplate virtual machines are included in the results.
        ///All requested
        ///properties are returned as strings. Array type properties (such as network) will be returned
        ///in XML.
        ///For more information about VMware datacenter objects and properties,
        ///see the VMware API documentation.
        ///</summary>
        string CollectSelectedMetricsFromAllVirtualMachines(string[] propertySpecPath,
            VirtualMachineInventoryOptions options,
            VirtualMachineInventoryGrouping grouping);

        ///<summary>
        ///Retrieve the performance monitor object, used to monitor performance counters for virtual machines.
        ///</summary>
        IEsxWebServiceVMPerformanceMonitor GetVMPerformanceMonitor();

        ///<summary>
        ///Retrieve the VM's MAC addresses.
        ///</summary>
        string GetMacAddressesOfVirtualMachine(string morId);
    }

    /// <summary>
    /// Only internal code can reach this interface, by casting the public virtual machines object.
    /// </summary>
    internal interface IEsxWebServiceVirtualMachinesPrivate
    {
        DatacenterInventoryItemsVM GetVMs(string[] morIds);
        Vim25Api.ManagedObjectReference GetVMByIP(string ipaddress);
        Vim25Api.ManagedObjectReference GetVMByDNS(string dnsName);
        string GetIpAddressForVM(Vim25Api.ManagedObjectReference morVM);
        string GetDnsNameForVM(Vim25Api.ManagedObjectReference morVM);
        bool VirtualMachineExists(string morId);
        Vim25Api.ResourceConfigSpec GetResourceConfigSpecForVM(Vim25Api.ManagedObjectReference morVM);
        string GetMacAddressesOfVirtualMachine(Vim25Api.ManagedObjectReference morVM);
    }

    [Guid("C575B22B-0102-42a9-94F3-52DCD0A2A33B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceHosts
    {
        ///<summary>
        ///Returns the VMware host system managed object reference type.
        ///</summary>
        string GetManagedObjectReferenceType();
        ///<summary>
        ///Retrieves the properties you request for all host systems in the inventory. All requested
        ///properties are returned as strings. Array type properties (such as network) will be returned
        ///in XML.
        ///For more information about VMware host system objects and properties,
        ///see the VMware API documentation.
        ///</summary>
        string CollectSelectedMetricsFromAllHosts(string[] propertySpecPath);
    }

    [Guid("884198AF-DD98-41d0-81DA-EAB9491B4358")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceDatastores
    {
        ///<summary>
        ///Returns the VMware datastore managed object reference type.
        ///</summary>
        string GetManagedObjectReferenceType();
        ///<summary>
        ///Retrieves the properties you request for all datastores in the inventory. All requested
        ///properties are returned as strings. Array type properties (such as network) will be returned
        ///in XML.
        ///For more information about VMware datastore objects and properties,
        ///see the VMware API documentation.
        ///</summary>
        string CollectSelectedMetricsFromAllDatastores(string[] propertySpecPath);
    }

    [Guid("3878F3BD-D310-4b09-B700-E1DF84E8F635")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceNetworks
    {
        ///<summary>
        ///Returns the VMware network managed object reference type.
        ///</summary>
        string GetManagedObjectReferenceType();
        ///<summary>
        ///Retrieves the properties you request for all networks in the inventory. All requested
        ///properties are returned as strings. Array type properties (such as network) will be returned
        ///in XML.
        ///For more information about VMware network objects and properties,
        ///see the VMware API documentation.
        ///</summary>
        string CollectSelectedMetricsFromAllNetworks(string[] propertySpecPath);
    }

    [Guid("39202E96-69FD-49ed-8C06-F66884683B38")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceResourcePools
    {
        ///<summary>
        ///Returns the VMware resource pool managed object reference type.
        ///</summary>
        string GetManagedObjectReferenceType();
        ///<summary>
        ///Retrieves the properties you request for all resource pools in the inventory. All requested
        ///properties are returned as strings. Array type properties (such as network) will be returned
        ///in XML.
        ///For more information about VMware resource pool objects and properties,
        ///see the VMware API documentation.
        ///</summary>
        string CollectSelectedMetricsFromAllResourcePools(string[] propertySpecPath);
    }

    [Guid("BA0EEDCD-7838-4815-AF7A-3D59B1CE8F5D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceVMPerformanceMonitor
    {
        ///<summary>
        ///Setup performance counters to collect information about.
        ///</summary>
        void AddCounter(string counterGroup, string counterKey, IEsxWebServicePerformanceCounterStatsType statsType,
                                                   IEsxWebServicePerformanceCounterRollupType rollupType, bool convertToPercentage);

        ///<summary>
        ///Clear the counters previously setup.
        ///</summary>
        void ClearCounters();

        ///<summary>
        ///Start monitoring performance counters on these VMs.
        ///</summary>
        void MonitorVMs(string morIds);

        ///<summary>
        ///Stop monitoring performance counters on these VMs.
        ///</summary>
        void StopMonitoringVMs();

        ///<summary>
        ///Set the external event handler.
        ///</summary>
        void SetExternalEventHandler(IVMPerformanceMonitorExternalEventHandler externalEventHandler);
    }

    /// <summary>
    /// Gives the inventory and performance code the live session. VimService and ServiceContent are
    /// null outside a session, and PerformanceManager then fails.
    /// </summary>
    internal interface IEsxWebServicePrivate
    {
        Vim25Api.VimService VimService { get; }
        Vim25Api.ServiceContent ServiceContent { get; }
        Vim25Api.ManagedObjectReference PerformanceManager { get; }

        IEsxWebServiceInventoryPrivate InventoryPrivate { get; }

        Vim25Api.PerfCounterInfo[] GetPerformanceMonitorCounters();
        /// <summary>
        /// A null beginTime leaves the begin time out of the request. The end time is always left
        /// out and intervalId is always sent.
        /// </summary>
        Vim25Api.PerfMetricId[] GetPerformanceMetricIdsForVirtualMachine(Vim25Api.ManagedObjectReference morVM,
            DateTime? beginTime, int intervalId);

        /// <summary>
        /// Throws ApplicationException when VimService or PerformanceManager is missing, and wraps
        /// SOAP faults.
        /// </summary>
        Vim25Api.PerfEntityMetricBase[] QueryPerformance(Vim25Api.PerfQuerySpec[] perfQuerySpecs);

        /// <summary>
        /// Does nothing until SetTracing has been called.
        /// </summary>
        void WriteTrace(string message);
    }

    [Guid("B1B8815D-7A1A-44f0-A1C7-5DB5F86B6477")]
    [ComVisible(true)]
    public enum IEsxWebServicePerformanceCounterRollupType
    {
        /// <summary>
        /// COM clients pass these as integers counted from 0 in declaration order, so reordering
        /// changes their meaning. The lowercase names mirror vSphere's summary types.
        /// </summary>
        average = 0,
        maximum,
        minimum,
        latest,
        summation,
        none
    }

    [Guid("12EF5C96-5F5A-4fd2-9733-577BD03C4CD8")]
    [ComVisible(true)]
    public enum IEsxWebServicePerformanceCounterStatsType
    {
        /// <summary>
        /// Numbered from 0 in order; the names mirror vSphere's stats types.
        /// </summary>
        absolute = 0,
        delta,
        rate
    }

    [Guid("C9DB182C-F7AF-415b-8071-7BBD44D245DE")]
    [ComVisible(true)]
    public enum IEsxWebServicePerformanceCounterInstanceValueAggregationType
    {
        /// <summary>
        /// none is 0, the value of an unset field.
        /// </summary>
        none = 0,
        average,
        sum
    }

    ///<summary>
    ///Provides methods to generate XML used for testing.
    ///Also provides methods to throw exceptions of different types,
    ///which can be used to test exception handling in the EsxWebService
    ///DataSource/connector.
    ///</summary>
    [Guid("0126DF96-E1EF-4a40-B504-1B110B7B5C0D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IEsxWebServiceTesting
    {
        void ThrowException(string exceptionMessage);
        void AddToTrace(string message);

        string GetTestInventoryXmlForDatacenters();
        string GetTestInventoryXmlForDatastores();
        string GetTestInventoryXmlForHosts();
        string GetTestInventoryXmlForNetworks();
        string GetTestInventoryXmlForResourcePools();
        string GetTestInventoryXmlForVirtualMachines();
        string GetTestPerformanceXmlForVirtualMachines(VMPerformanceTestType vmTestType);
    }

    [Guid("4505EE3E-28E8-448c-85BA-B769D9A8A048")]
    [ComVisible(true)]
    public enum VMPerformanceTestType
    {
        /// <summary>
        /// EmptyXml is 0, the default.
        /// </summary>
        EmptyXml = 0,
        SingleTimestampSingleVM,
        SingleTimestampMultipleVMs
    }

    [Guid("1226B931-8505-4665-84B0-4141EF3D9840")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IVMPerformanceMonitorExternalEventHandler
    {
        void OnVMPerformanceValuesUpdated(string vmPerformanceXml);
        void OnError(string errorMessage, bool errorIsANetworkError);
    }

    [Guid("D6DC65C5-60EB-4a1c-A0C4-29383C8F909B")]
    [ComVisible(true)]
    [Flags]
    public enum VirtualMachineInventoryOptions
    {
        /// <summary>
        /// Powers of two so they combine: 3 asks for both, and 0 for neither.
        /// </summary>
        IncludeTemplateVMs = 1,
        ReturnInventoryPathAsAVmProperty = 2
    }

    [Guid("61BF121F-06FD-4c50-9035-B945E7CE64A0")]
    [ComVisible(true)]
    public enum VirtualMachineInventoryGrouping
    {
        /// <summary>
        /// GroupByDatacenter is 0, the default.
        /// </summary>
        GroupByDatacenter = 0,
        GroupByDatacenterAndFolder
    }
}
