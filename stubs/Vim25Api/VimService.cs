// Stand-in for VMware's VimService web service proxy: only the members that EsxWebService calls. Each call is a request
// to the stand-in server (EsxServer), whose inventory file Url names as a file URL (file:///.../esx-inventory.xml).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Services.Protocols;

namespace Vim25Api
{
    /// <summary>
    /// Each call loads a fresh EsxServer from the file that Url points to, so nothing but the Url
    /// carries over from one call to the next.
    /// </summary>
    public class VimService
    {
        private Uri url;

        // Setting a string that is no URI throws UriFormatException
        public string Url
        {
            get { return url == null ? null : url.OriginalString; }
            set { url = new Uri(value); }
        }

        public CookieContainer CookieContainer { get; set; }

        // Reach the server: a missing inventory file is an unreachable server
        private EsxServer Server()
        {
            if (url == null || !url.IsFile || !File.Exists(url.LocalPath))
            {
                throw new WebException("Unable to connect to the remote server " + Url, WebExceptionStatus.ConnectFailure);
            }
            return new EsxServer(url.LocalPath);
        }

        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            return Server().ServiceContent;
        }

        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            EsxServer server = Server();
            if (userName != server.UserName || password != server.Password)
            {
                throw new SoapException("Cannot complete login due to an incorrect user name or password.", SoapException.ClientFaultCode);
            }
            return new UserSession { userName = userName, loginTime = DateTime.Now };
        }

        // The stand-in keeps no sessions: logging out only reaches the server
        public void Logout(ManagedObjectReference _this)
        {
            Server();
        }

        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet)
        {
            EsxServer server = Server();
            return specSet.SelectMany(server.RetrieveProperties).ToArray();
        }

        public ManagedObjectReference FindByInventoryPath(ManagedObjectReference _this, string inventoryPath)
        {
            return Server().FindByInventoryPath(inventoryPath);
        }

        public ManagedObjectReference FindByIp(ManagedObjectReference _this, ManagedObjectReference datacenter, string ip, bool vmSearch)
        {
            // The datacenter and vmSearch arguments are ignored and only virtual machines are
            // searched. The real service searches hosts when vmSearch is false.
            return Server().FindVirtualMachine("guest.ipAddress", ip);
        }

        public ManagedObjectReference FindByDnsName(ManagedObjectReference _this, ManagedObjectReference datacenter, string dnsName, bool vmSearch)
        {
            return Server().FindVirtualMachine("guest.hostName", dnsName);
        }

        public PerfMetricId[] QueryAvailablePerfMetric(ManagedObjectReference _this, ManagedObjectReference entity,
                                                       DateTime beginTime, bool beginTimeSpecified,
                                                       DateTime endTime, bool endTimeSpecified,
                                                       int intervalId, bool intervalIdSpecified)
        {
            return Server().Find(entity).Metrics.Select(series => series.id).ToArray();
        }

        public PerfEntityMetricBase[] QueryPerf(ManagedObjectReference _this, PerfQuerySpec[] querySpec)
        {
            EsxServer server = Server();
            DateTime now = DateTime.Now;
            return querySpec.Select(spec => server.QueryPerf(spec, now)).ToArray();
        }
    }
}
