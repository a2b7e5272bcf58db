using System;
using System.Collections.Generic;
using Vim25Api;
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
        public ManagedObjectReference Datacenter;
        public ManagedObjectReference InventoryItem;
    }

    internal class DatacenterInventoryItemVM : DatacenterInventoryItem
    {
        public string IpAddress { get; set; }
        public string DnsName { get; set; }
        public ResourceConfigSpec ResourceConfigSpec { get; set; }
    }

    internal class DatacenterInventoryItems<T> : Dictionary<String, T> where T : DatacenterInventoryItem
    {
    }

    internal class DatacenterInventoryItemsVM : DatacenterInventoryItems<DatacenterInventoryItemVM>
    {
    }
    #endregion DatacenterInventoryItem
}
