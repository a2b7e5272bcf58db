/*
 * Wraps one client session with the ESX web service for COM callers. Connect builds the SOAP
 * proxy, fetches the service content and logs in. The proxy, service content and user session are
 * then shared by the inventory, the performance queries and the property helper until Disconnect
 * clears them. Connect must run before anything that reads ServiceContent, such as
 * PerformanceManager, GetDynamicProperty or the performance queries. WriteTrace writes nothing
 * until SetTracing has obtained a trace file. The testing members forward to static helpers,
 * passing this instance.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    using Vim25Api;
    using QTrace = Shared.Common.QTrace;
    using Shared.Common;

    /// <summary>
    /// Interface members are implemented explicitly, so callers reach them only through a cast to
    /// the interface, as GetLoginTime does with Connected.
    /// </summary>
    internal class EsxWebService : IEsxWebService, IEsxWebServicePrivate, IEsxWebServiceTesting
    {
        /// <summary>
        /// Set by Connect and cleared by Disconnect; null means no proxy exists.
        /// </summary>
        internal VimService VimService { get; set; }
        /// <summary>
        /// Holds the references returned for the root service instance, including the session and
        /// performance managers; null before Connect reaches the server and after Disconnect.
        /// </summary>
        internal ServiceContent ServiceContent { get; set; }
        /// <summary>
        /// Non-null only after a successful Login, which is what Connected tests.
        /// </summary>
        internal UserSession UserSession { get; set; }

        /// <summary>
        /// Created on first use by the public Inventory accessor and dropped by Disconnect.
        /// </summary>
        internal IEsxWebServiceInventory Inventory { get; set; }
        
        // Trace file for recording messages
        private IQTraceFile QTraceFile { get; set; }

        public EsxWebService()
        {
            // Accept only the server certificates that validate; one handler serves every instance
            ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(OnServerCertificateValidation);
            // The preceding removal targets a delegate over the same static method, and such
            // delegates compare equal, so repeated construction still leaves exactly one
            // subscription. The callback is global to ServicePointManager, so it governs HTTPS
            // requests made through it across the application domain.
            ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(OnServerCertificateValidation);
        }

        /// <summary>
        /// Validates all three arguments, points a new proxy at the URL with a fresh cookie
        /// container, retrieves the service content, and logs in when a session manager is present.
        /// A malformed URL or an unreachable server becomes an ApplicationException built from
        /// ErrorURLIncorrect; exceptions from Login are not caught and reach the caller as thrown.
        /// </summary>
        void IEsxWebService.Connect(string EsxWebServiceUrl,
                                    string EsxWebServiceLogonUserName,
                                    string EsxWebServiceLogonUserPassword)
        {
            // PadLeft(80, '*') on the two-character line break yields 78 asterisks followed by it,
            // so each connect opens with a separator line in the trace.
            WriteTrace("\r\n".PadLeft(80, '*') + "IEsxWebService.Connect() - Start");

            // Validate the parameters
            if (EsxWebServiceUrl == null || EsxWebServiceUrl == "")
            {
                // Null and empty are rejected alike; a whitespace-only value passes these checks.
                throw new ApplicationException("The URL of the ESX Web Service has not been specified.");
            }
            if (EsxWebServiceLogonUserName == null || EsxWebServiceLogonUserName == "")
            {
                throw new ApplicationException("The user name to use when connecting to the ESX Web Service has not been specified.");
            }
            if (EsxWebServiceLogonUserPassword == null || EsxWebServiceLogonUserPassword == "")
            {
                throw new ApplicationException("The user password to use when connecting to the ESX Web Service has not been specified.");
            }

            // Create the Web Service
            VimService = new VimService();
            try
            {
                // The Url setter can throw UriFormatException for a malformed string, which the
                // catch below rewraps.
                VimService.Url = EsxWebServiceUrl;
            }
            // Catch syntax errors in the URL
            catch (UriFormatException e)
            {
                throw new ApplicationException(String.Format(ErrorURLIncorrect, e.Message));
            }
            // Lets the proxy keep cookies the server sets and send them back on later calls, so
            // the session begun by Login carries over to them.
            VimService.CookieContainer = new CookieContainer();

            // Connect to the ESX Web Service
            ManagedObjectReference svcRef = new ManagedObjectReference();
            // The root managed object is addressed by this fixed type and value pair; the service
            // content it returns supplies the manager references used later.
            svcRef.type = "ServiceInstance";
            svcRef.Value = "ServiceInstance";
            try
            {
                // Retrieve the 'initial placemarker' or 'host needle for haystack' that we can use to access
                // all the data on the ESX server
                ServiceContent = VimService.RetrieveServiceContent(svcRef);
            }
            // Catch processing errors, such as an unreachable server
            catch (WebException e)
            {
                // Only WebException is translated here; a SOAP fault from the server is not
                // caught.
                throw new ApplicationException(String.Format(ErrorURLIncorrect, e.Message));
            }

            // Start a session with the ESX Web Service
            if (ServiceContent.sessionManager != null)
            {
                // Login runs only when the service content names a session manager; otherwise
                // UserSession is left as it was and Connect still returns normally. The locale
                // sent is en_US.
                UserSession = VimService.Login(ServiceContent.sessionManager, EsxWebServiceLogonUserName, EsxWebServiceLogonUserPassword, "en_US");
                // The login time is written in the current culture's short date and long time
                // formats.
                WriteTrace("  ESX WebService login successful. userSession.loginTime = " + UserSession.loginTime.ToShortDateString() + " " + UserSession.loginTime.ToLongTimeString());
            }

            WriteTrace("IEsxWebService.Connect() - Finish");
        }   // IEsxWebService.Connect()

        /// <summary>
        /// Logs out only when both the proxy and the service content exist. The finally block
        /// clears all four references even if Logout throws, so the object reads as disconnected
        /// while the exception still reaches the caller.
        /// </summary>
        void IEsxWebService.Disconnect()
        {
            // Disconnect, and remove the session, from the ESX server
            try
            {
                if (VimService != null && ServiceContent != null)
                {
                    VimService.Logout(ServiceContent.sessionManager);
                }
            }
            finally
            {
                VimService = null;
                ServiceContent = null;
                UserSession = null;
                Inventory = null;
            }
        }   // IEsxWebService.Disconnect()


        /// <summary>
        /// A null file name leaves the shared trace location and enabled flag unchanged and only
        /// fetches the trace file; otherwise the path is split into directory and file name for
        /// QTrace.
        /// </summary>
        void IEsxWebService.SetTracing(bool tracingEnabled, string traceFileName)
        {
            if (traceFileName != null)
            {
                QTrace.SetTraceLocation(System.IO.Path.GetDirectoryName(traceFileName),
                                        System.IO.Path.GetFileName(traceFileName));

                // The flag lives in the shared QTrace registry, so it switches every registered
                // trace file, not just this object's.
                QTrace.TracingEnabled = tracingEnabled;
            }

            // A master file will have other files appended to it, creating a large file containing
            // trace entries for the ALL EsxWebService objects, as this method appends messages to it.
            QTraceFile = QTrace.GetTraceFile("EsxWebService");
        }


        bool IEsxWebService.Connected
        {
            // True from a successful Login until Disconnect.
            get { return UserSession != null; }
        }

        /// <summary>
        /// Gets the inventory, creating it on first use
        /// </summary>
        IEsxWebServiceInventory IEsxWebService.Inventory
        {
            get
            {
                // The same inventory is returned on every later access; after Disconnect a new one
                // is built on the next access.
                if (Inventory == null)
                {
                    Inventory = new EsxWebServiceInventory(this);
                }
                return Inventory;
            }
        }

        private ManagedObjectReference PerformanceManager
        {
            // Reads through ServiceContent, so it is usable only after Connect has retrieved the
            // service content.
            get { return ServiceContent.perfManager; }
        }

        DateTime IEsxWebService.GetLoginTime()
        {
            // The cast is needed because Connected exists only as an explicit interface member.
            if (((IEsxWebService)this).Connected == false)
            {
                throw new ApplicationException("GetLoginTime() cannot be called when not Connected to the ESX Web Service.");
            }

            return UserSession.loginTime;
        }

        static bool OnServerCertificateValidation(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Accepts a certificate only when TLS validation reported no policy errors, so name
            // mismatches, chain errors and a missing certificate are all refused.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        VimService IEsxWebServicePrivate.VimService
        {
            get
            {
                return this.VimService;
            }
        }

        ServiceContent IEsxWebServicePrivate.ServiceContent
        {
            get
            {
                return this.ServiceContent;
            }
        }

        IEsxWebServiceInventoryPrivate IEsxWebServicePrivate.InventoryPrivate
        {
            get
            {
                // Returns null until the public Inventory accessor has created the inventory,
                // because this accessor never creates it; also null if the inventory lacks the
                // private interface.
                return this.Inventory as IEsxWebServiceInventoryPrivate;
            }
        }

        PerfCounterInfo[] IEsxWebServicePrivate.GetPerformanceMonitorCounters()
        {
            // Reads the performance manager's perfCounter property through the property helper;
            // the cast expects the value to come back as a counter array.
            return (PerfCounterInfo[])GetDynamicProperty(PerformanceManager, "perfCounter");
        }

        /// <summary>
        /// A null beginTime sends DateTime.MinValue with its specified flag false, so no start time
        /// reaches the server. The end time is never specified, MaxValue only filling the slot, and
        /// intervalId is always sent. For example, a null beginTime yields (MinValue, false,
        /// MaxValue, false, intervalId, true).
        /// </summary>
        PerfMetricId[] IEsxWebServicePrivate.GetPerformanceMetricIdsForVirtualMachine(ManagedObjectReference morVM,
                                                                                      DateTime? beginTime,
                                                                                      int intervalId)
        {
            // VirtualMachine.QueryAvailablePerfMetric() - Querying for performance data.
            // http://pubs.vmware.com/vsphere-51/index.jsp?topic=%2Fcom.vmware.wssdk.apiref.doc%2Fvim.PerformanceManager.PerfCounterInfo.html
            PerfMetricId[] perfMetricIdsForVirtualMachine = VimService.QueryAvailablePerfMetric(PerformanceManager,
                                                                morVM,
                                                                beginTime ?? DateTime.MinValue,
                                                                beginTime != null,  // <beginTimeSpecified>
                                                                DateTime.MaxValue,
                                                                false,  // <endTimeSpecified>
                                                                intervalId,
                                                                true   // <intervalIdSpecified>
                                                                );
            return perfMetricIdsForVirtualMachine;
        }   // IEsxWebServicePrivate.GetPerformanceMetricIdsForVirtualMachine()

        PerfEntityMetricBase[] IEsxWebServicePrivate.QueryPerformance(PerfQuerySpec[] perfQuerySpecs)
        {
            // Both checks run before the call, so a missing proxy or performance manager surfaces
            // as a descriptive ApplicationException rather than a failure inside the SOAP call.
            if (VimService == null)
            {
                throw new ApplicationException("Unable to query ESX performance - the VimService is not available.");
            }
            if (PerformanceManager == null)
            {
                throw new ApplicationException("Unable to query ESX performance - the PerformanceManager is not available.");
            }

            PerfEntityMetricBase[] perfEntityMetricBaseArray = null;

            try
            {
                perfEntityMetricBaseArray = VimService.QueryPerf(PerformanceManager, perfQuerySpecs);
            }
            // This can occur if one VM has not had time to record its stats 
            // (possibly too close to its boot time), and thus a QueryPerf() soap exception occurs
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                // Only SOAP faults are wrapped, with the original kept as the inner exception;
                // network errors such as WebException pass through unchanged.
                throw new ApplicationException("Unable to query ESX performance.", ex);
            }
            return perfEntityMetricBaseArray;
        }   // IEsxWebServicePrivate.QueryPerformance()

        ManagedObjectReference IEsxWebServicePrivate.PerformanceManager
        {
            get 
            {
                return this.PerformanceManager; 
            }
        }

        #region Properties

        // Get the URL that was used to logon to the EsxWebService
        string IEsxWebService.EsxWebServiceLogonURL
        {
            get 
            {
                // Empty rather than null when no proxy exists, that is before Connect or after
                // Disconnect; the URL is present even if Login was skipped.
                string wsURL = "";
                if (this.VimService != null)
                {
                    wsURL = this.VimService.Url;
                }
                return wsURL; 
            }
        }

        // Get the user name that was used to logon to the EsxWebService
        string IEsxWebService.EsxWebServiceLogonUserName
        {
            get
            {
                // Taken from the session the server returned, so it stays empty until Login
                // succeeds.
                string wsUserName = "";
                if (this.UserSession != null)
                {
                    wsUserName = this.UserSession.userName;
                }
                return wsUserName;
            }
        }
        #endregion Properties

        #region QTrace methods
        //
        // Write to the Spotlight QTrace.log (existing file will be appended to).
        //
        public void WriteTrace(string message)
        {
            // Does nothing before SetTracing has fetched a trace file or while that file is
            // disabled. Any exception from writing is swallowed, so tracing never makes a caller
            // fail.
            if (QTraceFile != null)
            {
                if (QTraceFile.Enabled)
                {
                    try
                    {
                        QTraceFile.AddMessage(message);
                    }
                    catch (Exception)
                    {
                        // Do nothing
                    }
                }
            }
        }
        #endregion QTrace methods

        #region Common methods

        /// <summary>
        /// Use the esxwebservice to get the value of a property of a managed object.
        /// </summary>
        internal object GetDynamicProperty(ManagedObjectReference mor,
                                           string propertyName)
        {
            // Passes the current proxy and service content, so it must be called while connected.
            return EsxWebServiceUtilities.GetDynamicProperty(this.VimService,
                                                             this.ServiceContent,
                                                             mor,
                                                             propertyName);
        }

        #endregion Common methods

        #region Testing proxy methods

        // Gets the object used for testing purposes, to force exceptions to be thrown
        IEsxWebServiceTesting IEsxWebService.Testing
        {
            // This object serves as its own testing proxy; no separate state is involved.
            get { return this; }
        }

        void IEsxWebServiceTesting.ThrowException(string exceptionMessage)
        {
            // Each testing member forwards to the static helper with this instance, giving it the
            // connection and trace state.
            EsxWebServiceTesting.ThrowException(this, exceptionMessage);
        }

        void IEsxWebServiceTesting.AddToTrace(string message)
        {
            EsxWebServiceTesting.AddToTrace(this, message);
        }

        // Unit testing 

        string IEsxWebServiceTesting.GetTestInventoryXmlForDatacenters()
        {
            return EsxWebServiceTesting.GetTestInventoryXmlForDatacenters(this);
        }

        string IEsxWebServiceTesting.GetTestInventoryXmlForDatastores()
        {
            return EsxWebServiceTesting.GetTestInventoryXmlForDatastores(this);
        }

        string IEsxWebServiceTesting.GetTestInventoryXmlForNetworks()
        {
            return EsxWebServiceTesting.GetTestInventoryXmlForNetworks(this);
        }

        string IEsxWebServiceTesting.GetTestInventoryXmlForResourcePools()
        {
            return EsxWebServiceTesting.GetTestInventoryXmlForResourcePools(this);
        }

        string IEsxWebServiceTesting.GetTestInventoryXmlForHosts()
        {
            return EsxWebServiceTesting.GetTestInventoryXmlForHosts(this);
        }

        string IEsxWebServiceTesting.GetTestInventoryXmlForVirtualMachines()
        {
            return EsxWebServiceTesting.GetTestInventoryXmlForVirtualMachines(this);
        }

        string IEsxWebServiceTesting.GetTestPerformanceXmlForVirtualMachines(VMPerformanceTestType vmTestType)
        {
            return EsxWebServiceTesting.GetTestPerformanceXmlForVirtualMachines(this, vmTestType);
        }

        #endregion Testing proxy methods


        #region Error strings
        /// <summary>
        /// {0} receives the caught exception's message, placed on a new line after the fixed text.
        /// </summary>
        private static string ErrorURLIncorrect = "The URL of the ESX Web Service may be incorrect.\n{0}";
        #endregion Error strings

    }   // class EsxWebService
}
