using System;
using System.Runtime.InteropServices;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    /// <summary>
    /// This is a COM-enabled class. 
    /// Public properties and methods that can be invoked remotely can be created here.
    /// </summary>
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(IEsxWebServiceFactory))]
    [Guid("EE98A5F3-D2E6-4504-A6F1-6B4C96D2A967")]
    public class EsxWebServiceFactory :IEsxWebServiceFactory
    {
        /// <summary>
        /// Explicit implementation, so this is reachable only through IEsxWebServiceFactory; each
        /// call returns a new, unshared instance.
        /// </summary>
        IEsxWebService IEsxWebServiceFactory.CreateEsxWebService()
        {
            return new EsxWebService();
        }
    }
}
