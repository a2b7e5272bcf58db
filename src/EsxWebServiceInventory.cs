/*
 * Reads a virtualization server's inventory through the Vim25 property collector and search index,
 * and returns most results as XML strings built by the inventory XML helpers. One object
 * implements every inventory interface, so each interface property returns this same instance, and
 * all calls share the one EsxWebService connection held in its property. Most collection methods
 * follow one pattern: fetch the datacenters sorted by name, then for each datacenter retrieve one
 * object type with the caller's property paths and append the results under that datacenter's
 * node. The folder-grouped VM listing instead builds an in-memory MorTreeItem tree of folders,
 * datacenters and VMs, rebuilds their real parent links, and then writes the tree out as nested
 * XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    /// <summary>
    /// This is the main public class that is exposed via the EsxWebService.Inventory property.
    /// 
    /// It is internal only and accessible through the following interface classes:
    ///     IEsxWebServiceInventory
    ///         IEsxWebServiceDataCenters
    ///         IEsxWebServiceResourcePools
    ///         IEsxWebServiceVirtualMachines
    ///             IEsxWebServiceVMPerformanceMonitor
    ///         IEsxWebServiceHosts
    ///         IEsxWebServiceDatastores
    ///         IEsxWebServiceNetworks
    /// </summary>
    internal class EsxWebServiceInventory : IEsxWebServiceInventory,
                                            IEsxWebServiceInventoryPrivate,
                                            IEsxWebServiceDataCenters,
                                            IEsxWebServiceVirtualMachines,
                                            IEsxWebServiceVirtualMachinesPrivate,
                                            IEsxWebServiceHosts,
                                            IEsxWebServiceDatastores,
                                            IEsxWebServiceNetworks,
                                            IEsxWebServiceResourcePools
    {
        /// <summary>
        /// Connection shared by every method here; it supplies VimService for requests and
        /// ServiceContent for the property collector, search index and root folder references. It
        /// is set once by the constructor and never replaced by this class.
        /// </summary>
        internal EsxWebService EsxWebService { get; set; }
        /// <summary>
        /// Cache for the performance monitor; it stays null until GetVMPerformanceMonitor is first
        /// called through the virtual machines interface.
        /// </summary>
        internal IEsxWebServiceVMPerformanceMonitor VMPerformanceMonitor { get; set; }

        /// <summary>
        /// The instance does nothing on construction beyond storing the connection, so no server
        /// request is made until a query method runs.
        /// </summary>
        public EsxWebServiceInventory(EsxWebService esxWebService)
        {
            this.EsxWebService = esxWebService;
        }

        /// <summary>
        /// Both property-name helpers turn enum members into text with ToString, so the strings
        /// sent to the server are exactly the member names of CommonProperties.
        /// </summary>
        private string NamePropertyName
        {
            get
            {
                return EsxWebServiceConstants.CommonProperties.name.ToString();
            }
        }

        private string ParentPropertyName
        {
            get
            {
                return EsxWebServiceConstants.CommonProperties.parent.ToString();
            }
        }

        /// <summary>
        /// Passes the path straight to the server's search index, which resolves it and returns the
        /// matching reference, or null when nothing matches.
        /// </summary>
        public Vim25Api.ManagedObjectReference FindByInventoryPath(string inventoryPath)
        {
            return this.EsxWebService.VimService.FindByInventoryPath(this.EsxWebService.ServiceContent.searchIndex, inventoryPath);
        }

        /// <summary>
        /// Returns only the reference's Value text; a path that does not resolve yields an empty
        /// string rather than null, so callers test for "" instead of null.
        /// </summary>
        public string FindByInventoryPathAndReturnMorId(string inventoryPath)
        {
            Vim25Api.ManagedObjectReference mor = FindByInventoryPath(inventoryPath);
            return (mor != null) ? mor.Value : "";
        }

        #region Datacenters
        /// <summary>
        /// Every interface view property returns this same object, so state such as the cached
        /// performance monitor is shared by all views.
        /// </summary>
        IEsxWebServiceDataCenters IEsxWebServiceInventory.DataCenters
        {
            get { return this; }
        }

        /// <summary>
        /// Each GetManagedObjectReferenceType implementation returns the ToString of a
        /// ManagedObjectReferenceType member, so the text always matches the type names used in the
        /// filter specs built in this class.
        /// </summary>
        string IEsxWebServiceDataCenters.GetManagedObjectReferenceType()
        {
            return EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter.ToString();
        }

        string IEsxWebServiceDataCenters.CollectSelectedMetricsFromAllDataCenters(string[] propertySpecPath)
        {
            return CollectSelectedMetricsFromAllDataCenters(propertySpecPath);
        }
        #endregion

        #region VirtualMachines
        IEsxWebServiceVirtualMachines IEsxWebServiceInventory.VirtualMachines
        {
            get { return this; }
        }

        /// <summary>
        /// This private-interface view exposes the lookups by IP, DNS name and MOR ID, which the
        /// public virtual machines interface does not include.
        /// </summary>
        IEsxWebServiceVirtualMachinesPrivate IEsxWebServiceInventoryPrivate.VirtualMachinesPrivate
        {
            get { return this; }
        }

        string IEsxWebServiceVirtualMachines.GetManagedObjectReferenceType()
        {
            return EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine.ToString();
        }

        /// <summary>
        /// These private-interface members only forward to the public methods of the same name
        /// further down, so behaviour changes belong in those methods.
        /// </summary>
        DatacenterInventoryItemsVM IEsxWebServiceVirtualMachinesPrivate.GetVMs(string[] morIds)
        {
            return GetVMs(morIds);
        }

        Vim25Api.ManagedObjectReference IEsxWebServiceVirtualMachinesPrivate.GetVMByIP(string ipaddress)
        {
            return GetVMByIP(ipaddress);
        }

        Vim25Api.ManagedObjectReference IEsxWebServiceVirtualMachinesPrivate.GetVMByDNS(string dnsName)
        {
            return GetVMByDNS(dnsName);
        }

        string IEsxWebServiceVirtualMachinesPrivate.GetIpAddressForVM(Vim25Api.ManagedObjectReference morVM)
        {
            return GetIpAddressForVM(morVM);
        }

        string IEsxWebServiceVirtualMachinesPrivate.GetDnsNameForVM(Vim25Api.ManagedObjectReference morVM)
        {
            return GetDnsNameForVM(morVM);
        }

        /// <summary>
        /// Creates the monitor on the first call and returns the same cached instance on later
        /// calls, so every caller shares one monitor bound to this connection.
        /// </summary>
        IEsxWebServiceVMPerformanceMonitor IEsxWebServiceVirtualMachines.GetVMPerformanceMonitor()
        {
            if (this.VMPerformanceMonitor == null)
            {
                this.VMPerformanceMonitor = new EsxWebServiceVMPerformanceMonitor(this.EsxWebService);
            }
            return VMPerformanceMonitor;
        }
        #endregion

        #region Hosts
        IEsxWebServiceHosts IEsxWebServiceInventory.Hosts
        {
            get { return this; }
        }

        string IEsxWebServiceHosts.GetManagedObjectReferenceType()
        {
            return EsxWebServiceConstants.ManagedObjectReferenceType.HostSystem.ToString();
        }

        string IEsxWebServiceHosts.CollectSelectedMetricsFromAllHosts(string[] propertySpecPath)
        {
            return CollectSelectedMetricsFromAllHosts(propertySpecPath);
        }
        #endregion

        #region Datastores
        IEsxWebServiceDatastores IEsxWebServiceInventory.Datastores
        {
            get { return this; }
        }

        string IEsxWebServiceDatastores.GetManagedObjectReferenceType()
        {
            return EsxWebServiceConstants.ManagedObjectReferenceType.Datastore.ToString();
        }
        #endregion

        #region Networks
        IEsxWebServiceNetworks IEsxWebServiceInventory.Networks
        {
            get { return this; }
        }

        string IEsxWebServiceNetworks.GetManagedObjectReferenceType()
        {
            return EsxWebServiceConstants.ManagedObjectReferenceType.Network.ToString();
        }

        string IEsxWebServiceNetworks.CollectSelectedMetricsFromAllNetworks(string[] propertySpecPath)
        {
            return CollectSelectedMetricsFromAllNetworks(propertySpecPath);
        }
        #endregion

        #region ResourcePools
        IEsxWebServiceResourcePools IEsxWebServiceInventory.ResourcePools
        {
            get { return this; }
        }

        string IEsxWebServiceResourcePools.GetManagedObjectReferenceType()
        {
            return EsxWebServiceConstants.ManagedObjectReferenceType.ResourcePool.ToString();
        }

        string IEsxWebServiceResourcePools.CollectSelectedMetricsFromAllResourcePools(string[] propertySpecPath)
        {
            return CollectSelectedMetricsFromAllResourcePools(propertySpecPath);
        }
        #endregion

        /// <summary>
        /// Retrieves every folder with only its name and parent, which are the two properties the
        /// folder tests and the tree building in GetVirtualMachinesByFolder read.
        /// </summary>
        private Vim25Api.ObjectContent[] GetFolderObjectContent()
        {
                /**************************************************************/
                // Folder (see property collector list: http://www.vmware.com/support/developer/converter-sdk/conv51_apireference/property_collector.html)
                string[] folderPropertySpec = new string[] { NamePropertyName, ParentPropertyName };
                // The starting object passed here is null, whereas the per-datacenter queries pass
                // a datacenter reference; the result therefore comes from whatever the builder
                // does with no starting object.
                Vim25Api.PropertyFilterSpec propertyFilterSpecFolder = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, null, EsxWebServiceConstants.ManagedObjectReferenceType.Folder, folderPropertySpec);
                // One RetrieveProperties round trip returns all folders at once; the
                // folder-grouped VM listing calls this once per request and keeps no cache between
                // calls.
                return this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpecFolder });
                /**************************************************************/
        }

        /// <summary>
        /// A folder counts as a datacenter's VM folder only when all three hold: it has a parent,
        /// that parent's type text is Datacenter, and its name equals DatacenterVmFolderName. A
        /// folder with that name nested inside another folder does not match.
        /// </summary>
        private bool FolderIsDatacenterVmFolder(Vim25Api.ObjectContent folder)
        {
            Vim25Api.ManagedObjectReference mor = GetObjectContentParent(folder);
            string folderName = EsxWebServiceUtilities.GetObjectContentValue(folder, NamePropertyName).ToString();
            // Short-circuit evaluation means the type and name checks are only reached when the
            // parent reference exists.
            return ((mor != null) &&
                    (mor.type == EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter.ToString()) &&
                    (folderName == EsxWebServiceConstants.DatacenterVmFolderName));
        }

        /// <summary>
        /// Same test as the VM-folder check but against DatacenterHostFolderName; both tests are
        /// used to keep these datacenter-owned folders out of the tree and to map items inside them
        /// onto the datacenter node.
        /// </summary>
        private bool FolderIsDatacenterHostFolder(Vim25Api.ObjectContent folder)
        {
            Vim25Api.ManagedObjectReference mor = GetObjectContentParent(folder);
            string folderName = EsxWebServiceUtilities.GetObjectContentValue(folder, NamePropertyName).ToString();
            return ((mor != null) &&
                    (mor.type == EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter.ToString()) &&
                    (folderName == EsxWebServiceConstants.DatacenterHostFolderName));
        }

        /// <summary>
        /// Produces one datacenter node per datacenter, sorted by name, and nests that datacenter's
        /// resource pools beneath it; a datacenter with no pools still appears as an empty node.
        /// </summary>
        public string CollectSelectedMetricsFromAllResourcePools(string[] propertySpecPath)
        {
            /**************************************************************/

            // return XML:  Datacenter > Resource pools
            Vim25Api.ObjectContent[] datacenters = GetAllDataCenters();

            EsxWebServiceXmlInventory xmlInventory = new EsxWebServiceXmlInventory();

            foreach (Vim25Api.ObjectContent datacenter in datacenters)
            {
                // Get all resource pools from Datacenter 
                System.Xml.XmlNode datacenterNode = xmlInventory.AppendDatacenter(datacenter);

                // The filter starts at this datacenter's reference, so each RetrieveProperties
                // call returns only the resource pools under it, carrying the caller's property
                // paths.
                Vim25Api.PropertyFilterSpec propertyFilterSpec = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, datacenter.obj, EsxWebServiceConstants.ManagedObjectReferenceType.ResourcePool, propertySpecPath);

                Vim25Api.ObjectContent[] rps = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpec });
                    // A server request is made per datacenter, so N datacenters cost N+1 calls
                    // including the initial datacenter listing.
                    xmlInventory.AppendObjectContentArray(rps, datacenterNode);
            }
            /**************************************************************/

            return xmlInventory.ToXmlString();
        }

        /// <summary>
        /// Provides the DataCenter objects from ESX ordered by datacenter name.
        /// </summary>
        /// <returns></returns>
        private Vim25Api.ObjectContent[] GetAllDataCenters()
        {
                /**************************************************************/

                // Return List of Datacenters with Name and Parent properties
                string[] datacenterPropertySpec = new string[] { NamePropertyName, ParentPropertyName };
                // Only name and parent are requested, starting from the root folder, so the result
                // covers every datacenter in the inventory with just enough data to sort and place
                // them.
                Vim25Api.PropertyFilterSpec propertyFilterSpecDatacenter = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, this.EsxWebService.ServiceContent.rootFolder, EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter, datacenterPropertySpec);
                Vim25Api.ObjectContent[] datacenters = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpecDatacenter });
                // Sorts by the string form of the first entry in each propSet; an object with an
                // empty propSet gets an empty key and therefore sorts ahead of any named
                // datacenter. The sort key depends on which property the server returns first.
                return datacenters.OrderBy(datacenter => (datacenter.propSet.Length == 0) ? "" : datacenter.propSet[0].val.ToString()).ToArray();
                /**************************************************************/
        }

        /// <summary>
        /// Unlike the other collectors, this one fetches datacenters with the caller's property
        /// paths rather than through GetAllDataCenters, so the XML carries whatever properties were
        /// requested, and no child objects are added.
        /// </summary>
        public string CollectSelectedMetricsFromAllDataCenters(string[] propertySpecPath)
        {
            /**************************************************************/

            Vim25Api.PropertyFilterSpec propertyFilterSpecDatacenter = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, this.EsxWebService.ServiceContent.rootFolder, EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter, propertySpecPath);
            // A single request starting at the root folder returns every datacenter with the
            // requested properties.
            Vim25Api.ObjectContent[] datacenters = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpecDatacenter });
            // Uses the same sort rule as GetAllDataCenters, but the first propSet entry here
            // depends on the caller's property list. For example, if the first value returned is a
            // status rather than the name, the datacenters are ordered by that status text.
            datacenters = datacenters.OrderBy(datacenter => (datacenter.propSet.Length == 0) ? "" : datacenter.propSet[0].val.ToString()).ToArray();
            // return Xml that has the datacenters

            EsxWebServiceXmlInventory xmlInventory = new EsxWebServiceXmlInventory();
            // Each datacenter becomes a sibling node in the XML, in the sorted order.
            foreach (Vim25Api.ObjectContent datacenter in datacenters)
            {
                // Create Datacenter node, define node's xml attribute names and values
                xmlInventory.AppendDatacenter(datacenter);
            }
            /**************************************************************/

            return xmlInventory.ToXmlString();
        }


        /// <summary>
        /// Follows the same per-datacenter pattern as the resource pool collector, with datastores
        /// as the retrieved type.
        /// </summary>
        public string CollectSelectedMetricsFromAllDatastores(string[] propertySpecPath)
        {
            /**************************************************************/

            // return XML:  Datacenter > Datastore
            Vim25Api.ObjectContent[] datacenters = GetAllDataCenters();

            EsxWebServiceXmlInventory xmlInventory = new EsxWebServiceXmlInventory();

            foreach (Vim25Api.ObjectContent datacenter in datacenters)
            {
                // Get all datastores from Datacenter 
                System.Xml.XmlNode datacenterNode = xmlInventory.AppendDatacenter(datacenter);

                // The filter is scoped to this datacenter's reference and the Datastore type, so
                // datastores are grouped under the datacenter the server reports them in.
                Vim25Api.PropertyFilterSpec propertyFilterSpec = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, datacenter.obj, EsxWebServiceConstants.ManagedObjectReferenceType.Datastore, propertySpecPath);

                Vim25Api.ObjectContent[] datastores = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpec });
                xmlInventory.AppendObjectContentArray(datastores, datacenterNode);
            }
            /**************************************************************/

            return xmlInventory.ToXmlString();
        }

            /// <summary>
            /// Per-datacenter collection of host systems, using the same pattern and cost of one
            /// extra server call per datacenter.
            /// </summary>
            public string CollectSelectedMetricsFromAllHosts(string[] propertySpecPath)
        {
            /**************************************************************/

            // return XML:  Datacenter > Hosts 
           Vim25Api.ObjectContent[] datacenters = GetAllDataCenters();

            EsxWebServiceXmlInventory xmlInventory = new EsxWebServiceXmlInventory();

            foreach (Vim25Api.ObjectContent datacenter in datacenters)
            {
                // Get all hosts from Datacenter 
                System.Xml.XmlNode datacenterNode = xmlInventory.AppendDatacenter(datacenter);

                // The HostSystem type with the datacenter as starting point returns hosts under
                // that datacenter, each with the caller's property paths.
                Vim25Api.PropertyFilterSpec propertyFilterSpec = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, datacenter.obj, EsxWebServiceConstants.ManagedObjectReferenceType.HostSystem, propertySpecPath);

                Vim25Api.ObjectContent[] hosts = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpec });
                xmlInventory.AppendObjectContentArray(hosts, datacenterNode);
            }
            /**************************************************************/

            return xmlInventory.ToXmlString();
        }

        /// <summary>
        /// Per-datacenter collection of networks, producing the datacenter-then-network XML layout.
        /// </summary>
        public string CollectSelectedMetricsFromAllNetworks(string[] propertySpecPath)
        {
            /**************************************************************/

            // return XML:  Datacenter > Networks
            Vim25Api.ObjectContent[] datacenters = GetAllDataCenters();

            EsxWebServiceXmlInventory xmlInventory = new EsxWebServiceXmlInventory();

            foreach (Vim25Api.ObjectContent datacenter in datacenters)
            {
                // Get all networks from Datacenter 
                System.Xml.XmlNode datacenterNode = xmlInventory.AppendDatacenter(datacenter);
                 
                // Scoped like the other collectors: the datacenter reference is the starting point
                // and Network is the retrieved type.
                Vim25Api.PropertyFilterSpec propertyFilterSpec = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, datacenter.obj, EsxWebServiceConstants.ManagedObjectReferenceType.Network, propertySpecPath);
             
                Vim25Api.ObjectContent[] networks = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpec });
                xmlInventory.AppendObjectContentArray(networks, datacenterNode);
            }
            /**************************************************************/

            return xmlInventory.ToXmlString();
        }

        #region Get properties

        /// <summary>
        /// Always stamps the reference with the VirtualMachine type, whatever the ID is, so it is
        /// only meaningful for VM MOR IDs; it is used by GetMacAddressesOfVirtualMachine and
        /// VirtualMachineExists.
        /// </summary>
        public Vim25Api.ManagedObjectReference CreateManagedObjectReference(string morId)
        {
            return new Vim25Api.ManagedObjectReference() { type = EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine.ToString(), Value = morId };
        }

        /// <summary>
        /// Decodes the option flags, then dispatches on the grouping. Only the two handled
        /// groupings return XML, and any other grouping value throws NotSupportedException.
        /// </summary>
        string IEsxWebServiceVirtualMachines.CollectSelectedMetricsFromAllVirtualMachines(string[] propertySpecPath, VirtualMachineInventoryOptions options, VirtualMachineInventoryGrouping grouping)
        {
            // Each flag test masks the options and compares with the flag itself, so other bits
            // set in options have no effect on either result.
            bool includeTemplateVMs = ((options & VirtualMachineInventoryOptions.IncludeTemplateVMs) == VirtualMachineInventoryOptions.IncludeTemplateVMs);
            bool returnInventoryPathAsProperty = ((options & VirtualMachineInventoryOptions.ReturnInventoryPathAsAVmProperty) == VirtualMachineInventoryOptions.ReturnInventoryPathAsAVmProperty);

            switch (grouping)
            {
                case VirtualMachineInventoryGrouping.GroupByDatacenterAndFolder:
                    return GetVirtualMachinesByFolder(propertySpecPath, includeTemplateVMs, returnInventoryPathAsProperty);

                case VirtualMachineInventoryGrouping.GroupByDatacenter:
                    // The inventory path is built from the folder hierarchy, which only the
                    // folder-grouped output contains, so this combination throws
                    // ApplicationException before any server request is made.
                    if (returnInventoryPathAsProperty == true)
                    {
                        throw new ApplicationException("Including the 'ReturnInventoryPathAsAVmProperty' flag within the options for " + EsxWebServiceUtilities.GetCurrentMethodName() + " is not valid unless the grouping option is " + VirtualMachineInventoryGrouping.GroupByDatacenterAndFolder.ToString());
                    }
                    return GetVirtualMachinesByDatacenter(propertySpecPath, includeTemplateVMs);

                // New members added to VirtualMachineInventoryGrouping land here until a case is
                // written for them.
                default:
                    throw new NotSupportedException("The grouping option " + grouping.ToString() + " is not currently supported in " + EsxWebServiceUtilities.GetCurrentMethodName());
            }
        }

        /// <summary>
        /// Wraps the ID in a VirtualMachine-typed reference before reading its devices, so a non-VM
        /// ID still gets a VirtualMachine type.
        /// </summary>
        string IEsxWebServiceVirtualMachines.GetMacAddressesOfVirtualMachine(string morId)
        {
            return GetMacAddressesOfVirtualMachine(CreateManagedObjectReference(morId));
        }

        /// <summary>
        /// GetVirtualMachinesByFolder needs each VM's parent to place it in the tree, so the parent
        /// property is added to the request if the caller did not ask for it.
        /// </summary>
        private string[] AddParentPropertyToSpecPathArray(string[] propertySpecPath)
        {
            // obtain all of the host, resource pools, VMs and folders - ensuring 'parent' is always one of the properties obtained
            if (propertySpecPath.Contains(ParentPropertyName))
            {
                return propertySpecPath;
            }
            else
            {
                // Union also drops duplicates from the caller's array. For example {"name","name"}
                // becomes {"name","parent"}, while an array already holding "parent" is returned
                // unchanged, duplicates included.
                return propertySpecPath.Union(new string[] { ParentPropertyName }).ToArray();
            }
        }

        /// <summary>
        /// The as-cast gives null whenever the parent value is missing or is not a
        /// ManagedObjectReference, and callers treat that null as an item with no known parent.
        /// </summary>
        private Vim25Api.ManagedObjectReference GetObjectContentParent(Vim25Api.ObjectContent item)
        {
            // odd as it might seem - return the parent - or return the folder
            return EsxWebServiceUtilities.GetObjectContentValue(item, ParentPropertyName) as Vim25Api.ManagedObjectReference;
        }

        /// <summary>
        /// Maps an item's parent reference onto a node of the tree. When the parent is a
        /// datacenter's own VM or host folder, which is never added to the tree, the datacenter
        /// node is returned instead. Every failure throws ApplicationException, which the VM
        /// placement loop catches and logs.
        /// </summary>
        private MorTreeItem FindParentOfItemInTree(Vim25Api.ObjectContent[] folders, MorTreeItem rootFolder, Vim25Api.ObjectContent item)
        {
            MorTreeItem parentOfObjectContent;

            // An item without a parent cannot be placed anywhere, so this is the first failure
            // case.
            Vim25Api.ManagedObjectReference morIdOfItemsParent = GetObjectContentParent(item);
            if (morIdOfItemsParent == null)
            {
                throw new ApplicationException(string.Format("Unable to identify the parent of \"{0}\".", item.obj.Value));
            }

            // can our tree directly find the parent
            parentOfObjectContent = rootFolder.Find(morIdOfItemsParent.Value);
            // A direct hit covers parents that are ordinary folders, datacenters or the root
            // folder; the fallback below only handles parents that were kept out of the tree.
            if (parentOfObjectContent == null)
            {
                // unlikely to work - the parent of an object shouldn't be the datacenter 
                Vim25Api.ObjectContent parentAsAFolder = folders.Where(ocFolder => (ocFolder.obj.Value == morIdOfItemsParent.Value)).FirstOrDefault();
                // The parent reference must match a folder fetched earlier; otherwise the item's
                // parent type is unknown to this method.
                if (parentAsAFolder == null)
                {
                    throw new ApplicationException(string.Format("Unable to locate the item with a MOR Id of \"{0}\" as a folder.", morIdOfItemsParent.Value));
                }

                // Example: a VM whose parent is a datacenter's VM folder gets that datacenter's
                // node. Any other folder that is missing from the tree leaves the result null,
                // which ends in the last exception below.
                if (FolderIsDatacenterVmFolder(parentAsAFolder) || FolderIsDatacenterHostFolder(parentAsAFolder))
                {
                    // parent is the datacenter - get the parent of the item
                    Vim25Api.ManagedObjectReference datacenterMor = GetObjectContentParent(parentAsAFolder);
                    if (datacenterMor == null)
                    {
                        throw new ApplicationException(string.Format("Unable to identify the parent of the folder \"{0}\".", morIdOfItemsParent.Value));
                    }
                    if (datacenterMor.type != EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter.ToString())
                    {
                        throw new ApplicationException(string.Format("The parent of the folder \"{0}\" is not a datacenter.", morIdOfItemsParent.Value));
                    }
                    // The datacenter must already be in the tree, so datacenters have to be
                    // inserted before folders and VMs are placed with this method.
                    parentOfObjectContent = rootFolder.Find(datacenterMor.Value);
                    if (parentOfObjectContent == null)
                    {
                        throw new ApplicationException(string.Format("Unable to locate the datacenter \"{0}\" in the tree.", datacenterMor.Value));
                    }
                }
            }
            // Reached when the parent is a folder that is absent from the tree but is not a
            // datacenter VM or host folder.
            if (parentOfObjectContent == null)
            {
                throw new ApplicationException(string.Format("Unable to locate the folder \"{0}\" in the tree.", morIdOfItemsParent.Value));
            }

            return parentOfObjectContent;
        }

        /// <summary>
        /// Obtain VMs that are within of folders, but at the start of this method - all of the folders are unknown - therefore 
        /// Datacenters are also unknown -    all of the MOR Ids can be determined, just not how they are related - this forces
        /// the creation of a "Mor tree" being created to locate the parent of the current folder, and insert it accordingly.
        /// Folder > Folder > (Folders or Datacenters) > (Folders or Datacenters)
        /// </summary>
        /// <param name="propertySpecPath"></param>
        /// <param name="includeTemplateVMs"></param>
        /// <param name="returnInventoryPathAsAVmProperty"></param>
        /// <returns></returns>
        private string GetVirtualMachinesByFolder(string[] propertySpecPath, bool includeTemplateVMs, bool returnInventoryPathAsAVmProperty)
        {
            // Stays empty unless every step succeeds; on failure the catch below rethrows, so this
            // empty value is never returned.
            string xml = "";
            try
            {
                EsxWebServiceTesting.AddToTrace(this.EsxWebService, string.Format("{0} - Start", EsxWebServiceUtilities.GetCurrentMethodName()));
                /**************************************************************/
                // Strategy for reducing requests to ESX server

                // We review all of the folders for each method call.  To increase performance consider:
                //      GetVirtualMachinesByFolder:     ALREADY HAS ALL FOLDERS AND DATACENTERS - can use a memory cache
                //      GetVirtualMachinesByDatacenter: would need all folders - then determine the datacenter parents by collecting folders - but 
                //                                          would require more ESX requests then not.

                // Return List of all folders with their name and parent properties
                Vim25Api.ObjectContent[] folders = GetFolderObjectContent();

                // return Datacenters ordered by name (morIds from these subfolders cross reference to the datacenter)
                Vim25Api.ObjectContent[] datacenters = GetAllDataCenters();

                /**************************************************************/
                // Build tree with MOR Ids to find parent relationships
                string rootFolderMorId = this.EsxWebService.ServiceContent.rootFolder.Value;
                // The root folder must be among the fetched folders because it becomes the root
                // node of the tree.
                Vim25Api.ObjectContent rootFolder = folders.Where((folder) => { return folder.obj.Value.Equals(rootFolderMorId); }).FirstOrDefault();
                if (rootFolder == null)
                {
                    throw new ApplicationException(string.Format("Unable to locate the root folder (with MOR ID of \"{0}\") within the folders obtained from ESX.", rootFolderMorId));
                }
                // The root node has a null parent, so it can never be passed to MoveItem, which
                // reads the moved item's Parent.
                MorTreeItem tree = new MorTreeItem(null, rootFolder);

                // we need all item nodes within the tree - to locate the parent we need the direct child of the parent
                // so we will add the root items that are not a DataCenter
                foreach (Vim25Api.ObjectContent folder in folders)
                {
                    // exclude the root folder and the datacenters' own VM and host folders
                    if (folder.obj.Value != rootFolderMorId)
                    {
                        // Every other folder is first added flat as a direct child of the root,
                        // except the datacenter VM and host folders. Placing them all first lets
                        // each later parent lookup succeed, whatever order the folders arrive in.
                        if (!FolderIsDatacenterVmFolder(folder))
                        {
                            if (!FolderIsDatacenterHostFolder(folder))
                            {
                                tree.AddChild(folder);
                            }
                        }
                    }
                }
                // Force Datacenters to be a child of the folder/datacenter they are within
                foreach (Vim25Api.ObjectContent datacenter in datacenters)
                {
                    // At this point folders are still flat under the root, so the datacenter's
                    // parent is found either as the root itself or as one of its direct children.
                    Vim25Api.ManagedObjectReference datacenterParent = GetObjectContentParent(datacenter);
                    if (datacenterParent == null)
                    {
                        throw new ApplicationException(string.Format("Unable to identify the parent of datacenter \"{0}\".", datacenter.obj.Value));
                    }
                    MorTreeItem datacenterParentInTree = tree.Find(datacenterParent.Value);
                    if (datacenterParentInTree == null)
                    {
                        throw new ApplicationException(string.Format("Unable to locate the parent (\"{0}\") of the datacenter \"{1}\" in the tree.", datacenterParent.Value, datacenter.obj.Value));
                    }
                    // The datacenter is attached to its folder's node, so when that folder is
                    // moved later the datacenter moves with it through the folder's Children
                    // dictionary.
                    datacenterParentInTree.AddChild(datacenter);
                }

                // Force folders within datacenters to be a child of the datacenter they are within
                foreach (Vim25Api.ObjectContent folder in folders)
                {
                    // The second pass uses the same exclusions as the first, so every folder it
                    // looks up was added by the first pass.
                    if (folder.obj.Value != rootFolderMorId)
                    {
                        if (!FolderIsDatacenterVmFolder(folder))
                        {
                            if (!FolderIsDatacenterHostFolder(folder))
                            {
                                // if the item is a directory that should be moved
                                MorTreeItem folderInTree = tree.Find(folder.obj.Value);
                                if (folderInTree == null)
                                {
                                    throw new ApplicationException(string.Format("Unable to locate the folder \"{0}\" in the tree.", folder.obj.Value));
                                }
                                // Resolves the real parent. Folders directly inside a datacenter's
                                // VM or host folder resolve to the datacenter node, which is why
                                // datacenters had to be inserted first.
                                MorTreeItem parentInTree = FindParentOfItemInTree(folders, tree, folder);
                                // A folder whose real parent is the root is removed from the root
                                // and added back to it, which leaves the tree unchanged.
                                tree.MoveItem(folderInTree, parentInTree);
                            }
                        }
                    }
                }
                /**************************************************************/

                // We will now have a datacenter and folder hierarchy - and can obtain VM objects and place them accordingly....

                // their parent value and VM objects have been obtained - we will insert the VMs at this point
                propertySpecPath = AddParentPropertyToSpecPathArray(propertySpecPath);
                // Passes null as the starting object, as the folder query does, rather than
                // querying per datacenter; the VMs are placed by their parent reference instead of
                // by the datacenter they were fetched from.
                Vim25Api.PropertyFilterSpec propertyFilterSpecVmFromDatacenter = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, null, EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine, propertySpecPath);
                Vim25Api.ObjectContent[] virtualMachines = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpecVmFromDatacenter });
                // Template filtering happens before placement, so excluded templates never enter
                // the tree or the XML.
                if (!includeTemplateVMs)
                {
                    // remove any VMs that are templates
                    virtualMachines = ExcludeVirtualMachineTemplates(virtualMachines);
                }
                // Each VM is added as a child of its resolved folder or datacenter node. A VM
                // whose parent is null is skipped without a trace message.
                foreach (Vim25Api.ObjectContent vm in virtualMachines)
                {
                    // the problem is that each virtual machine has a parent ID - but that doesn't relate to a folder or Datacenter
                    Vim25Api.ManagedObjectReference vmsMorIdOfParent = GetObjectContentParent(vm);

                    // The parent is checked here to skip such VMs quietly, although
                    // FindParentOfItemInTree would also throw for them.
                    if (vmsMorIdOfParent != null)
                    {
                        // now find the parent within the hierarchy - unfortunately - we can't just "Find" this object
                        // as any of the DataCenters may not have the folder - we need to go up until we locate the folder
                        // that has the folder as a child
                        MorTreeItem parentOfVmItemInTree = null;
                        // Only ApplicationException is caught, so a placement failure drops just
                        // that VM with a trace line; any other exception type escapes to the outer
                        // catch and aborts the whole listing.
                        try
                        {
                            parentOfVmItemInTree = FindParentOfItemInTree(folders, tree, vm);
                            if (parentOfVmItemInTree != null)
                            {
                                parentOfVmItemInTree.AddChild(vm);
                            }
                        }
                        catch (ApplicationException ex)
                        {
                            // indicates that a VM is not within a directory
                            EsxWebServiceTesting.AddToTrace(this.EsxWebService, string.Format("  ERROR: Virtual machine (morId={0}) could not be added to the tree as FindParentOfItemInTree() failed: {1}", vm.obj.Value, ex.GetFullExceptionText()));
                        }
                    }
                }

                // Now that everything is within folders and VMs added to our tree - we need to convert the tree into XML with a heirarchy of folders and VMs
                // Convert Tree to XML (Folders)
                EsxWebServiceXmlInventoryFolders xmlInventory = TreeToXml(tree);
                // Runs after the XML is built because the paths are derived by walking the XML
                // ancestors of each VM element rather than the tree.
                if (returnInventoryPathAsAVmProperty == true)
                {
                    // for each vm - we should also add a Path attribute with an Inventory Path of nodes instead

                    // <Datacenter name="Datacenter A" morId="datacenter-5">    <Folder name="Test" morId="group-v10">   <Folder name="Sub" morId="group-v77" parentMorId="group-v10">
                    // <VirtualMachines name="vm-a" morId="vm-1151" parentMorId="group-v77"/>
                    XmlNodeList virtualMachinesNodes = xmlInventory.doc.SelectNodes("//" + EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine.ToString());
                    // Selects every element named with the VirtualMachine type text, at any depth
                    // in the document.
                    foreach (XmlElement virtualMachinesNode in virtualMachinesNodes)
                    {
                        string virtualMachineInventoryPath = "";
                        string virtualMachineDisplayPath = "";

                        // The walk starts at the VM element itself, so the VM's own name is the
                        // last segment of both paths.
                        XmlElement parentOfVM = virtualMachinesNode;
                        while (parentOfVM != null)
                        {
                            // Every element on the walk must expose a name property; a missing one
                            // throws, and the outer catch traces it and rethrows, failing the
                            // whole call.
                            string name = xmlInventory.GetPropertyValueByName(parentOfVM, EsxWebServiceConstants.CommonProperties.name.ToString(), "");
                            if (name == "")
                            {
                                throw new ApplicationException("Unable to obtain the name property of an XML node when attempting to generate an InventoryPath property.");
                            }
                            else
                            {
                                // The display path is built from raw names, joined with "/" and
                                // prepended at each step, so it reads from the top of the
                                // hierarchy down to the VM.
                                if (virtualMachineDisplayPath == "")
                                    virtualMachineDisplayPath = name;
                                else
                                    virtualMachineDisplayPath = name + "/" + virtualMachineDisplayPath;

                                // The inventory path uses the encoded form of each name, while the
                                // display path above keeps the raw text.
                                name = xmlInventory.EncodeNamePropertyValue(name);

                                if (virtualMachineInventoryPath == "")
                                    virtualMachineInventoryPath = name;
                                else
                                    virtualMachineInventoryPath = name + "/" + virtualMachineInventoryPath;

                                // Example: root folder > Datacenter A > folder Test > VM vm-a. The
                                // walk yields the display path Datacenter A/Test/vm-a. Because
                                // Test sits directly under the datacenter, the datacenter VM
                                // folder name is inserted, giving the inventory path Datacenter
                                // A/<VM folder name>/Test/vm-a with names encoded. The walk stops
                                // when the parent is the root folder.
                                if (parentOfVM.ParentNode != null)
                                {
                                    // The datacenter's VM folder was never a tree node, so its
                                    // name is added back here to reproduce the server's path form;
                                    // this happens once, when the current element sits directly
                                    // under a datacenter element.
                                    if (parentOfVM.ParentNode.Name.Equals(EsxWebServiceConstants.ManagedObjectReferenceType.Datacenter.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        virtualMachineInventoryPath = EsxWebServiceConstants.DatacenterVmFolderName + "/" + virtualMachineInventoryPath;
                                    }
                                    else
                                    {
                                        // Stops before the root folder or the "Esx" element, so
                                        // neither appears in either path.
                                        XmlNode attributeMorIdParent = parentOfVM.ParentNode.Attributes.GetNamedItem("ManagedObjectReferenceId");
                                        if ((attributeMorIdParent != null && attributeMorIdParent.Value == rootFolder.obj.Value) ||
                                            (parentOfVM.ParentNode.Name.Equals("Esx", StringComparison.InvariantCultureIgnoreCase)))
                                        {
                                            break;  // terminate looping through the tree when the rootFolder is reached (don't want our inventory path to start with the root folder)
                                        }
                                    }
                                }
                            }
                            // When the walk climbs past the document element, ParentNode is the
                            // document itself, and the as-cast gives null, which also ends the
                            // loop.
                            parentOfVM = parentOfVM.ParentNode as XmlElement;     // our loop will end when the parent is no longer an element
                        }

                        // Both paths are stored as string properties on the VM element through the
                        // same AppendProperty helper used for the other properties.
                        xmlInventory.AppendProperty(virtualMachinesNode, "InventoryPath", typeof(string).FullName, virtualMachineInventoryPath);
                        xmlInventory.AppendProperty(virtualMachinesNode, "DisplayPath", typeof(string).FullName, virtualMachineDisplayPath);
                    }
                }

                // The XML string is produced inside the try so that serialisation failures are
                // traced as well.
                xml = xmlInventory.ToXmlString();

                /**************************************************************/
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original stack trace; the trace line records the full
                // exception text before it propagates.
                EsxWebServiceTesting.AddToTrace(this.EsxWebService, string.Format("  ERROR: {0}", ex.GetFullExceptionText()));
                throw;  // re-throw our exception to be handled elsewhere
            }
            // On success the whole XML result goes to the trace, followed by the finish marker.
            EsxWebServiceTesting.AddToTrace(this.EsxWebService, string.Format("  XML Returned:\r\n{0}", xml));
            EsxWebServiceTesting.AddToTrace(this.EsxWebService, string.Format("{0} - Finish", EsxWebServiceUtilities.GetCurrentMethodName()));
            return xml;
        }

        /// <summary>
        /// The tree's root node, the root folder, becomes the first element under the document
        /// element, and everything else nests below it.
        /// </summary>
        private EsxWebServiceXmlInventoryFolders TreeToXml(MorTreeItem treeItem)
        {
            EsxWebServiceXmlInventoryFolders xml = new EsxWebServiceXmlInventoryFolders();
            AddTreeNodeToXml(xml, xml.doc.DocumentElement, treeItem);
            return xml;
        }

        /// <summary>
        /// Depth-first recursion: each node's element is appended first, then its children are
        /// written beneath it in the order the Children dictionary enumerates them.
        /// </summary>
        private XmlElement AddTreeNodeToXml(EsxWebServiceXmlInventoryFolders xml, XmlElement parentXmlNode, MorTreeItem treeItem)
        {
            XmlElement objectContentNode = xml.AppendObjectContent(treeItem.ObjectContent, parentXmlNode);

            foreach (var childElement in treeItem.Children)
            {
                AddTreeNodeToXml(xml, objectContentNode, childElement.Value);
            }
            return objectContentNode;
        }

        /// <summary>
        /// Obtains virtual machines and the datacenters - creates nodes for Datacenters and then encloses the VMs within
        /// the relavent Datacenter
        /// </summary>
        /// <param name="propertySpecPath"></param>
        /// <param name="includeTemplateVMs"></param>
        /// <returns></returns>
        private string GetVirtualMachinesByDatacenter(string[] propertySpecPath, bool includeTemplateVMs)
        {
            /**************************************************************/

            // return XML:  Datacenter > VM

            Vim25Api.ObjectContent[] datacenters = GetAllDataCenters();

            // Datacenters come sorted by name, and each gets its own node whether or not it
            // contains VMs.
            EsxWebServiceXmlInventory xmlInventory = new EsxWebServiceXmlInventory();

            foreach (Vim25Api.ObjectContent datacenter in datacenters)
            {
                // Get all VMs from Datacenter 
                System.Xml.XmlNode datacenterNode = xmlInventory.AppendDatacenter(datacenter);

                // Scoping the query to this datacenter means each VM is grouped under the
                // datacenter it is retrieved from, with no folder levels in between.
                Vim25Api.PropertyFilterSpec propertyFilterSpec = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, datacenter.obj, EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine, propertySpecPath);

                Vim25Api.ObjectContent[] virtualMachines = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpec });
                // Filtering is done per datacenter, after each retrieval.
                if (!includeTemplateVMs)
                {
                    // remove any VMs that are templates
                    virtualMachines = ExcludeVirtualMachineTemplates(virtualMachines);
                }

                xmlInventory.AppendObjectContentArray(virtualMachines, datacenterNode);
            }
            /**************************************************************/

            return xmlInventory.ToXmlString();
        }

        /// <summary>
        /// Filters out virtual machine templates from the specified objects.
        /// </summary>
        /// <param name="virtualMachines"></param>
        /// <returns></returns>
        private Vim25Api.ObjectContent[] ExcludeVirtualMachineTemplates(Vim25Api.ObjectContent[] virtualMachines)
        {
            // Keeps VMs whose summary.config.template value converts to false. If that value comes
            // back null, Convert.ToBoolean gives false and the VM is kept, so the caller's
            // property list needs summary.config.template for templates to be removed.
            return virtualMachines.Where(virtualMachine => (System.Convert.ToBoolean(EsxWebServiceUtilities.GetObjectContentValue(virtualMachine, "summary.config.template")) == false)).ToArray();
        }

        /// <summary>
        /// Returns an entry for every requested ID: IDs found in some datacenter map to a filled
        /// item, and IDs not found keep a null value.
        /// </summary>
        public DatacenterInventoryItemsVM GetVMs(string[] morIds)
        {
            DatacenterInventoryItemsVM virtualMachines = new DatacenterInventoryItemsVM();
            // Seeding with null first fixes the result's key set to exactly the requested IDs, so
            // later lookups only fill existing keys.
            foreach (string morId in morIds)
            {
                virtualMachines.Add(morId, null);
            }

            Vim25Api.ObjectContent[] datacenters = GetAllDataCenters();

            foreach (Vim25Api.ObjectContent datacenter in datacenters)
            {
                // Only the name property is requested because the loop below uses just each VM's
                // reference; the details come from separate calls.
                Vim25Api.PropertyFilterSpec propertyFilterSpec = EsxWebServiceBuilder.CreatePropertyFilterSpec(this.EsxWebService, datacenter.obj, EsxWebServiceConstants.ManagedObjectReferenceType.VirtualMachine, new string[] { NamePropertyName });
                Vim25Api.ObjectContent[] vms = this.EsxWebService.VimService.RetrieveProperties(this.EsxWebService.ServiceContent.propertyCollector, new Vim25Api.PropertyFilterSpec[] { propertyFilterSpec });

                foreach (Vim25Api.ObjectContent vm in vms)
                {
                    string objID = vm.obj.Value;
                    // VMs that were not requested are ignored, so the cost grows with the number
                    // of VMs in each datacenter, not with the request size.
                    if (virtualMachines.ContainsKey(objID))
                    {
                        // Each matched VM costs three further server reads, for IP address, DNS
                        // name and resource configuration, on top of the per-datacenter listing.
                        virtualMachines[objID] = new DatacenterInventoryItemVM()
                        {
                            Datacenter = datacenter.obj,
                            InventoryItem = vm.obj,
                            IpAddress = GetIpAddressForVM(vm.obj),
                            DnsName = GetDnsNameForVM(vm.obj),
                            ResourceConfigSpec = GetResourceConfigSpecForVM(vm.obj)
                        };
                    }
                }
            }

            return virtualMachines;
        }

        public Vim25Api.ManagedObjectReference GetVMByIP(string ipaddress)
        {
            // Under the Vim25 search index, a null datacenter searches the whole inventory and
            // true limits the search to virtual machines; the result is null when nothing matches.
            return this.EsxWebService.VimService.FindByIp(this.EsxWebService.ServiceContent.searchIndex, null, ipaddress, true);
        }

        public Vim25Api.ManagedObjectReference GetVMByDNS(string dnsName)
        {
            // Uses the same search semantics as GetVMByIP, matched against the guest DNS name.
            return this.EsxWebService.VimService.FindByDnsName(this.EsxWebService.ServiceContent.searchIndex, null, dnsName, true);
        }

        /// <summary>
        /// Reads the guest-reported IP through the dynamic property helper and maps a null value to
        /// an empty string, so callers never receive null from this method.
        /// </summary>
        public string GetIpAddressForVM(Vim25Api.ManagedObjectReference morVM)
        {
            object retValue = EsxWebServiceUtilities.GetDynamicProperty(this.EsxWebService.VimService, this.EsxWebService.ServiceContent, morVM, "guest.ipAddress");
            return (retValue == null) ? "" : retValue.ToString();
        }

        public string GetDnsNameForVM(Vim25Api.ManagedObjectReference morVM)
        {
            object retValue = EsxWebServiceUtilities.GetDynamicProperty(this.EsxWebService.VimService, this.EsxWebService.ServiceContent, morVM, "guest.hostName");
            // As with the IP address, a null host name becomes "", so "" also covers the case
            // where the guest reports nothing.
            return (retValue == null) ? "" : retValue.ToString();
        }

        public Vim25Api.ResourceConfigSpec GetResourceConfigSpecForVM(Vim25Api.ManagedObjectReference morVM)
        {
            // The direct cast passes null through but throws InvalidCastException if the property
            // holds another type.
            return (Vim25Api.ResourceConfigSpec)this.EsxWebService.GetDynamicProperty(morVM, "resourceConfig");
        }

        /// <summary>
        /// Existence is judged by reading the resource configuration: a non-null spec means true,
        /// and either a null spec or any exception from the read means false.
        /// </summary>
        public bool VirtualMachineExists(string morId)
        {
            Vim25Api.ManagedObjectReference vm = CreateManagedObjectReference(morId);
            // Every exception type is caught here, including connection failures, so a broken
            // connection also reports the VM as missing.
            try
            {
                Vim25Api.ResourceConfigSpec rcs = GetResourceConfigSpecForVM(vm);
                return (rcs != null);
            }
            catch (Exception)
            {
                // the specified VM does not exist
                return false;
            }
        }

        /// <summary>
        /// Returns the MAC addresses of the VM's ethernet cards joined by commas, with no spaces,
        /// in device order. For example, two cards with addresses A and B give "A,B".
        /// </summary>
        public string GetMacAddressesOfVirtualMachine(Vim25Api.ManagedObjectReference morVM)
        {
            // obtain the network ethernet cards
            object retValue = this.EsxWebService.GetDynamicProperty(morVM, "config.hardware.device");
            // The as-cast gives null when the property is missing or not a device array, and the
            // loop then treats it as empty, returning "".
            Vim25Api.VirtualDevice[] devices = retValue as Vim25Api.VirtualDevice[];
            string macs = "";
            // Non-ethernet devices such as disks or controllers are skipped by the type test
            // inside the loop.
            foreach (Vim25Api.VirtualDevice device in devices ?? new Vim25Api.VirtualDevice[0])
            {
                // obtain all network cards
                if (device is Vim25Api.VirtualEthernetCard)
                {
                    // A separator is added only between entries, so a VM with one card returns
                    // just that address and a VM with none returns "".
                    if (macs != "")
                    {
                        macs += ",";
                    }
                    macs += ((Vim25Api.VirtualEthernetCard)device).macAddress;
                }
            }
            return macs;
        }
        #endregion

        #region Internal Class
        /// <summary>
        /// A class that will store items of object content - were each item is a child of the parent of the object content will enable the 
        /// lookup of the parent of the object - which can then be compared to see if it is a folder or datacenter....
        /// </summary>
        private class MorTreeItem
        {
            /// <summary>
            /// The Vim25 object this node stands for; its obj.Value is the MOR ID used as the key
            /// in the parent's Children.
            /// </summary>
            public Vim25Api.ObjectContent ObjectContent { get; set; }
            public MorTreeItem Parent { get; set; }
            /// <summary>
            /// Children are keyed by MOR ID, so a node can hold each ID only once; adding a
            /// duplicate throws from Dictionary.Add.
            /// </summary>
            public Dictionary<string, MorTreeItem> Children { get; set; }

            public MorTreeItem(MorTreeItem parent, Vim25Api.ObjectContent objectContent)
            {
                this.ObjectContent = objectContent;
                this.Parent = parent;
                this.Children = new Dictionary<string, MorTreeItem>();
            }

            /// <summary>
            /// The new node is linked to this node as its parent and returned, so callers can nest
            /// further items under it.
            /// </summary>
            public MorTreeItem AddChild(Vim25Api.ObjectContent objectContent)
            {
                MorTreeItem item = new MorTreeItem(this, objectContent);
                // Dictionary.Add throws ArgumentException when the same MOR ID is already a direct
                // child of this node.
                this.Children.Add(objectContent.obj.Value, item);
                return item;
            }

            /// <summary>
            /// Depth-first search for a MOR ID: first this node, then its direct children by key,
            /// then each child's subtree in turn. It returns the first match, or null if the ID is
            /// nowhere in this subtree.
            /// </summary>
            public MorTreeItem Find(string morId)
            {
                MorTreeItem foundItem = null;
                // Checking the node itself first lets a search for the root's own ID succeed.
                if (this.ObjectContent.obj.Value == morId)
                {
                    // target item found
                    return this;
                }
                else if (this.Children.TryGetValue(morId, out foundItem))
                {
                    // direct child lookup for speed
                    return foundItem;
                }
                else
                {
                    // The recursion visits every descendant in the worst case, so each lookup can
                    // cost time in proportion to the tree size.
                    foreach (MorTreeItem child in this.Children.Values)
                    {
                        foundItem = child.Find(morId);
                        if (foundItem != null)
                            return foundItem;
                    }
                }
                return null;
            }

            /// <summary>
            /// Detaches the item from its current parent and attaches it, with its whole subtree,
            /// to the new parent. The item must already have a parent, so the root node cannot be
            /// moved.
            /// </summary>
            public void MoveItem(MorTreeItem treeItem, MorTreeItem newParent)
            {
                // Removal comes before the add, so moving an item to the parent it already has
                // succeeds and leaves it in place.
                treeItem.Parent.Children.Remove(treeItem.ObjectContent.obj.Value);
                // Dictionary.Add throws if the new parent already has a child with this MOR ID;
                // the Parent link below is updated only after the add succeeds.
                newParent.Children.Add(treeItem.ObjectContent.obj.Value, treeItem);
                treeItem.Parent = newParent;
            }
        }
        #endregion
    }
}
