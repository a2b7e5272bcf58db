using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Web.Services.Protocols;
using LorleFen.Spotlight.DatasourceEsx.EsxWebService;
using Xunit;

namespace EsxWebService.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void Connect_LogsOnAndKeepsTheSession()
        {
            IEsxWebService service = StandIn.Connect();

            Assert.True(service.Connected);
            Assert.Equal(StandIn.Url(StandIn.InventoryFile), service.EsxWebServiceLogonURL);
            Assert.Equal(StandIn.UserName, service.EsxWebServiceLogonUserName);
            // The login time is local time, within the last minute.
            Assert.InRange(service.GetLoginTime(), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Fact]
        public void Services_AcceptOnlyServerCertificatesThatValidate()
        {
            // Creating a service sets the process-wide callback, so these checks hold for every
            // request in the process.
            StandIn.CreateService();
            RemoteCertificateValidationCallback validation = ServicePointManager.ServerCertificateValidationCallback;

            // Sender, certificate and chain are null here: only the policy errors decide the
            // answer.
            Assert.False(validation(null, null, null, SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(validation(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.True(validation(null, null, null, SslPolicyErrors.None));
        }

        [Fact]
        public void Connect_RejectsMissingSettingsAndAMalformedUrl()
        {
            IEsxWebService service = StandIn.CreateService();
            string url = StandIn.Url(StandIn.InventoryFile);

            Assert.Contains("URL", Assert.Throws<ApplicationException>(() => service.Connect("", StandIn.UserName, StandIn.Password)).Message);
            Assert.Contains("user name", Assert.Throws<ApplicationException>(() => service.Connect(url, null, StandIn.Password)).Message);
            Assert.Contains("password", Assert.Throws<ApplicationException>(() => service.Connect(url, StandIn.UserName, "")).Message);
            // A string that is not a URL gets the same "may be incorrect" message as a server that
            // is not there.
            Assert.Contains("may be incorrect", Assert.Throws<ApplicationException>(() => service.Connect("no url", StandIn.UserName, StandIn.Password)).Message);
            Assert.False(service.Connected);
        }

        [Fact]
        public void Connect_FailsForAMissingServerOrAWrongPassword()
        {
            IEsxWebService service = StandIn.CreateService();
            string missingServer = StandIn.Url(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));

            Assert.Contains("may be incorrect", Assert.Throws<ApplicationException>(() => service.Connect(missingServer, StandIn.UserName, StandIn.Password)).Message);
            // A wrong password comes through as a SoapException and is not wrapped in an
            // ApplicationException.
            Assert.Throws<SoapException>(() => service.Connect(StandIn.Url(StandIn.InventoryFile), StandIn.UserName, "wrong"));
            Assert.False(service.Connected);
            // With no session, asking for the login time throws rather than giving a default.
            Assert.Throws<ApplicationException>(() => service.GetLoginTime());
        }

        [Fact]
        public void Disconnect_EndsTheSession()
        {
            IEsxWebService service = StandIn.Connect();

            service.Disconnect();

            Assert.False(service.Connected);
            // Disconnect leaves empty strings, not null.
            Assert.Equal("", service.EsxWebServiceLogonURL);
            Assert.Equal("", service.EsxWebServiceLogonUserName);
            Assert.Throws<ApplicationException>(() => service.GetLoginTime());
        }
    }
}
