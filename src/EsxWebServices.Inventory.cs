using System;
using System.Collections.Generic;
using Vim25Api;
using System.Xml;
using System.Xml.XPath;
using System.Linq.Expressions;


namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    #region DatacenterInventoryItem
    /// <summary>
    /// Define a class to hold information about DatacenterInventoryItems
    /// </summary>
    internal class DatacenterInventoryItem
    {
        /// <summary>
        /// Pairs an inventory item with the datacenter it was found in.
        /// </summary>
        public ManagedObjectReference Datacenter;
        public ManagedObjectReference InventoryItem;
    }

    internal class DatacenterInventoryItemVM : DatacenterInventoryItem
    {
        public string IpAddress { get; set; }
        public string DnsName { get; set; }
        /// <summary>
        /// Extra per-VM details kept alongside the references.
        /// </summary>
        public ResourceConfigSpec ResourceConfigSpec { get; set; }
    }

    internal class DatacenterInventoryItems<T> : Dictionary<String, T> where T : DatacenterInventoryItem
    {
    }

    internal class DatacenterInventoryItemsVM : DatacenterInventoryItems<DatacenterInventoryItemVM>
    {
    }
    #endregion DatacenterInventoryItem

    /// <summary>
    /// The inventory XML: each datacenter under the Inventory node, holding the inventory items collected from it
    /// </summary>
    internal class EsxWebServiceXmlInventory : EsxWebServiceXmlBase
    {
        /// <summary>
        /// Datacenter elements are appended under Inventory.
        /// </summary>
        private const string xmlTemplate = "<Esx XmlVersion=\"1\"> <Inventory> </Inventory></Esx>";

        internal override string GetXmlTemplate()
        {
            return xmlTemplate;
        }

        internal XmlNode GetInventoryNode()
        {
            return doc.DocumentElement.SelectSingleNode("/Esx/Inventory");
        }

        /// <summary>
        /// The datacenter element is named after its reference type. Its properties become Property
        /// children.
        /// </summary>
        internal XmlNode AppendDatacenter(ObjectContent datacenter)
        {
            return AppendObjectContent(datacenter, GetInventoryNode());
        }
    }

    /// <summary>
    /// The inventory XML of folders: the root folder under the Esx node, holding the tree of datacenters, folders and VMs
    /// </summary>
    internal class EsxWebServiceXmlInventoryFolders : EsxWebServiceXmlBase
    {
        /// <summary>
        /// Only the root element exists here. All content is appended under it.
        /// </summary>
        private const string xmlTemplate = "<Esx XmlVersion=\"1\"></Esx>";

        internal override string GetXmlTemplate()
        {
            return xmlTemplate;
        }
    }
}
