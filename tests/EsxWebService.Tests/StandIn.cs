using System;
using System.IO;
using System.Linq;
using System.Xml;
using LorleFen.Spotlight.DatasourceEsx.EsxWebService;

namespace EsxWebService.Tests
{
    // Services made as the host makes them, connected to the stand-in ESX server and its inventory file
    internal static class StandIn
    {
        internal const string UserName = "root";
        internal const string Password = "stand-in";
        /// <summary>
        /// The inventory file is read from beside the test assembly.
        /// </summary>
        internal static readonly string InventoryFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "esx-inventory.xml");

        internal static string Url(string inventoryFile)
        {
            return new Uri(inventoryFile).AbsoluteUri;
        }

        internal static IEsxWebService CreateService()
        {
            IEsxWebServiceFactory factory = new EsxWebServiceFactory();
            return factory.CreateEsxWebService();
        }

        internal static IEsxWebService Connect(string inventoryFile = null)
        {
            IEsxWebService service = CreateService();
            // A null argument selects the shared inventory file.
            service.Connect(Url(inventoryFile ?? InventoryFile), UserName, Password);
            return service;
        }

        internal static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        // The ManagedObjectReferenceIds of the elements that the XPath selects
        internal static string[] Ids(string xml, string xpath)
        {
            // An element without the attribute gives an empty string, because GetAttribute returns
            // "" when the attribute is missing.
            return Load(xml).SelectNodes(xpath).Cast<XmlElement>().Select(element => element.GetAttribute("ManagedObjectReferenceId")).ToArray();
        }

        // The value of a property of the element with that id
        internal static string Property(string xml, string id, string name)
        {
            // If there is no such property, SelectSingleNode returns null and reading InnerText
            // throws a NullReferenceException.
            return Load(xml).SelectSingleNode(string.Format("//*[@ManagedObjectReferenceId='{0}']/Property[Name='{1}']/Value", id, name)).InnerText;
        }
    }
}
