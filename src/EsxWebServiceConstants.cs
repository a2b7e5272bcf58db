using System;


namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    /// <summary>
    /// ESX API identifiers kept as literal text, so spelling and case must match the server's names
    /// exactly.
    /// </summary>
    internal class EsxWebServiceConstants
    {
        /// <summary>
        /// Every member is static, const or a nested type, so an instance carries no data.
        /// </summary>
        public EsxWebServiceConstants()
        {
        }

        #region object names
        // Standard object names (in the Esx hierarchy)
        public static string DatacenterVmFolderName = "vm";
        /// <summary>
        /// Literal name of the host folder under a Datacenter; the vm folder name above follows the
        /// same rule.
        /// </summary>
        public static string DatacenterHostFolderName = "host";
        #endregion object names

        #region class inventory types
        // Types of data objects - the 'kinds of things' that can be assigned to a ManagedObjectReference.type instance variable
        public class InventoryType
        {
            // A ClusterComputeResource is a ComputeResource with support for clustering. 
            // Clustering is the concept of grouping ESX hosts together to function as a single unit.
            public const string ClusterComputeResource = "ClusterComputeResource";
            // A ComputeResource provides resources to run a set of virtual machines or configure a DRS resource pool.
            public const string ComputeResource = "ComputeResource";
            // A Datacenter provides a container of resources, such as virtual machines and their supporting data 
            // stores, networks, and compute servers.
            public const string Datacenter = "Datacenter";
            // A Datastore is storage for virtual machines.
            public const string Datastore = "Datastore";
            // A DistributedVirtualSwitch provides a common virtual switch across hosts.
            public const string DistributedVirtualSwitch = "DistributedVirtualSwitch";
            // A Folder is a container used to organize entities into hierarchies.
            public const string Folder = "Folder";
            // A HostSystem is a host running a virtualization software, such as ESX or ESXi.
            public const string HostSystem = "HostSystem";
            // A Network object represents a vSphere network abstraction.
            public const string Network = "Network";
            // A ResourcePool is used to manage resources contributed by a stand-alone host or a ClusterComputeResource.
            public const string ResourcePool = "ResourcePool";
            // vim25.VirtualApp is a grouping of one or more virtual machines or vApps.
            public const string VirtualApp = "VirtualApp";
            // vim25.VirtualMachine
            public const string VirtualMachine = "VirtualMachine";
        }
        #endregion

        #region enum names
        // Object names (as defined in the API documentation)
        // Properties of the Datacenter object
        // Datacenter.name
        // Datacenter.parent
        // Datacenter.vmFolder
        // Datacenter.datastore
        // Datacenter.hostFolder
        // Datacenter.network
        public enum DatacenterPropertyName
        {
            /// <summary>
            /// Members are lowercase so ToString() yields the API property name, e.g.
            /// vmFolder.ToString() gives "vmFolder". name and parent come from CommonProperties
            /// instead.
            /// </summary>
            datastore,
            network,
            hostFolder,
            vmFolder,
        }

        // Properties of the VirtualMachine<FileLayoutEx<FileType object
        public class VirtualMachineFileLayoutExFileType
        {
            /// <summary>
            /// Values are file type strings as the API reports them, not derived from the field
            /// names.
            /// </summary>
            public const string config = "config";
            /// <summary>
            /// Unlike the other entries, this value starts with a capital letter and so differs
            /// from its field name.
            /// </summary>
            public const string core = "Core";
            public const string diskDescriptor = "diskDescriptor";
            public const string diskExtent = "diskExtent";
            public const string extendedConfig = "extendedConfig";
            public const string log = "log";
            public const string nvram = "nvram";
            public const string screenshot = "screenshot";
            public const string snapshotData = "snapshotData";
            public const string snapshotList = "snapshotList";
            public const string stat = "stat";
            public const string suspend = "suspend";
            public const string swap = "swap";
        }


        // Properties common to all kinds of managed objects, such as:
        //  Folder
        //  ResourcePool
        //  ComputeResource
        //  DistributedVirtualSwitch
        public enum CommonProperties
        {
            /// <summary>
            /// Shared by every managed object kind; the per-type enums below leave these two out,
            /// so a full property list combines both.
            /// </summary>
            name,
            parent,
        }

        // Properties of the ComputeResource object
        // ComputeResource.name 
        // ComputeResource.parent
        // ComputeResource.resourcePool
        // ComputeResource.host
        public enum ComputeResourcePropertyName
        {
            /// <summary>
            /// Name and parent for ComputeResource come from CommonProperties.
            /// </summary>
            resourcePool,
            host,
        }

        // Properties of the Folder object
        // Folder.name 
        // Folder.parent
        // Folder.childType
        // Folder.childEntity
        // Folder.fileType
        public enum FolderPropertyName
        {
            /// <summary>
            /// Only childEntity has a member; childType and fileType from the list above are not
            /// represented.
            /// </summary>
            childEntity,
        }

        // Properties of the ResourcePool object
        // ResourcePool.name 
        // ResourcePool.parent
        // ResourcePool.resourcePool
        // ResourcePool.vm
        public enum ResourcePoolPropertyName
        {
            /// <summary>
            /// Same identifier as ComputeResourcePropertyName.resourcePool, but the two enums are
            /// distinct types; only their ToString() text is equal.
            /// </summary>
            resourcePool,
            vm,
        }
        #endregion enum names

        #region ManagedObjectReferenceType enumerator
        // A list of approved kinds of ManagedObjectReference object Types that can be instantiated.
        public enum ManagedObjectReferenceType
        {
            /// <summary>
            /// Names are spelled as API type names so ToString() gives the ManagedObjectReference
            /// type text. Numeric values follow declaration order (Alarm is 0, Datacenter is 10),
            /// so inserting a member shifts every later value.
            /// </summary>
            Alarm,
            AlarmManager,
            AuthorizationManager,
            ClusterComputeResource,
            ClusterProfile,
            ClusterProfileManager,
            ComputeResource,
            ContainerView,
            CustomFieldsManager,
            CustomizationSpecManager,
            Datacenter,
            Datastore,
            DiagnosticManager,
            DistributedVirtualPortgroup,
            DistributedVirtualSwitch,
            DistributedVirtualSwitchManager,
            EnvironmentBrowser,
            EventHistoryCollector,
            EventManager,
            ExtensibleManagedObject,
            ExtensionManager,
            FileManager,
            Folder,
            HistoryCollector,
            HostAutoStartManager,
            HostBootDeviceSystem,
            HostCpuSchedulerSystem,
            HostDatastoreBrowser,
            HostDatastoreSystem,
            HostDateTimeSystem,
            HostDiagnosticSystem,
            HostFirewallSystem,
            HostFirmwareSystem,
            HostHealthStatusSystem,
            HostKernelModuleSystem,
            HostLocalAccountManager,
            HostMemorySystem,
            HostNetworkSystem,
            HostPatchManager,
            HostPciPassthruSystem,
            HostProfile,
            HostProfileManager,
            HostServiceSystem,
            HostSnmpSystem,
            HostStorageSystem,
            HostSystem,
            HostVirtualNicManager,
            HostVMotionSystem,
            HttpNfcLease,
            InventoryView,
            IpPoolManager,
            LicenseAssignmentManager,
            LicenseManager,
            ListView,
            LocalizationManager,
            ManagedEntity,
            ManagedObjectView,
            Network,
            OptionManager,
            OvfManager,
            PerformanceManager,
            Profile,
            ProfileComplianceManager,
            ProfileManager,
            PropertyCollector,
            PropertyFilter,
            ResourcePlanningManager,
            ResourcePool,
            ScheduledTask,
            ScheduledTaskManager,
            SearchIndex,
            ServiceInstance,
            SessionManager,
            Task,
            TaskHistoryCollector,
            TaskManager,
            UserDirectory,
            View,
            ViewManager,
            VirtualApp,
            VirtualDiskManager,
            VirtualizationManager,
            VirtualMachine,
            VirtualMachineCompatibilityChecker,
            VirtualMachineProvisioningChecker,
            VirtualMachineSnapshot,
            VmwareDistributedVirtualSwitch,
        };
        #endregion ManagedObjectReferenceType enumerator
    }   // class EsxWebServiceConstants
}
