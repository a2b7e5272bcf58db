using System.Xml.XPath;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    /// <summary>
    /// Manages the connection to the ESX Web Service
    /// </summary>
    public class EsxWebServiceConnection
    {
        /// <summary>
        /// The class declares no members beyond this parameterless constructor.
        /// </summary>
        public EsxWebServiceConnection()
        {
        }

    }   // class EsxWebServiceConnection
}
