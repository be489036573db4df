/*
 * Runs the add-on's hub client against a real HubServer on a loopback port. xUnit builds the class
 * anew for each test and calls Dispose after it, so every test gets its own server. One test takes
 * a project through creation, closing and download of translated files; the other checks that
 * refused credentials give empty results and one error entry per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Aldalix.AutoConnect.Core.Entities;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Log.Enum;
using Aldalix.AutoConnect.Core.Services;
using AldalixHub;
using Xunit;

namespace Aldalix.AutoConnect.Tests
{
    public class HubServiceTests : IDisposable
    {
        private readonly HubServer _hub;
        private readonly string _url;

        public HubServiceTests()
        {
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // hub can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _hub = new HubServer(port, null);
            _hub.Start();
            _url = _hub.BaseUrl;
        }

        public void Dispose()
        {
            _hub.Stop();
        }

        [Fact]
        public void ProjectIsSentClosedAndComesBackTranslated()
        {
            var hub = new AldalixHubService(_url, "Translation", "autoconnect", "hub-secret", null);
            // With valid credentials, customer 1001 is expected to be connected and to have three
            // contact persons.
            Assert.True(hub.IsConnected("1001"));
            Assert.Equal(3, hub.GetCustomerContactPersons("1001").persons.Count);
            // XML parts are keyed by content id, while HTML parts use keys such as 12_7.
            var xliff = XDocument.Parse("<xliff version=\"1.2\" xmlns=\"urn:oasis:names:tc:xliff:document:1.2\"><file source-language=\"en\" target-language=\"sv-SE\" original=\"12\"><body>"
                + "<trans-unit id=\"-1\"><source>Hello</source></trans-unit></body></file></xliff>");
            var html = new Dictionary<string, string> { ["12_7"] = "<html><body><p>Welcome <b>home</b></p></body></html>" };

            var result = hub.CreateProject(new Dictionary<string, XDocument> { ["12"] = xliff }, html, null, "en", new List<string> { "sv" }, "Start page",
                new PersonBase { id = 1, name = "Anna Lindqvist" }, null, null, null, "", "general", DateTime.Today.AddDays(7), "");
            // A new project stays open and has no translated files until it is closed.
            Assert.Equal("open", hub.GetProject(result.ProjectId).project.status);
            Assert.Empty(hub.GetTranslatedFiles(result.ProjectId));

            using (var web = new WebClient())
            {
                // Closing goes straight to the hub's HTTP API with Basic authentication on the
                // same user and password; UploadString sends a POST with an empty body.
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("autoconnect:hub-secret"));
                web.UploadString(_url + "api/projects/" + result.ProjectId + "/close", "");
            }

            Assert.Equal("closed", hub.GetProject(result.ProjectId).project.status);
            var files = hub.GetTranslatedFiles(result.ProjectId);
            // Each file comes back under its key plus .xlf or .html. Every text is prefixed with
            // the target language from the list (sv, not the file's sv-SE), and each HTML text
            // node is prefixed separately while the markup stays.
            Assert.Equal("[sv] Hello", XDocument.Parse(files["12.xlf"]).Descendants().Single(e => e.Name.LocalName == "target").Value);
            Assert.Contains("<p>[sv] Welcome <b>[sv] home</b></p>", files["12_7.html"]);
        }

        [Fact]
        public void RefusedLoginIsLoggedAndReported()
        {
            var log = new ListLog();
            // Same server with a wrong password, so every call is refused with 401.
            var hub = new AldalixHubService(_url, "Translation", "autoconnect", "wrong", log);

            Assert.False(hub.IsConnected("1001"));
            Assert.Empty(hub.GetServices());
            // Even a refused GetProject returns a response object, with idNumber null.
            Assert.Null(hub.GetProject("P-1001").project.idNumber);
            var result = hub.CreateProject(new Dictionary<string, XDocument>(), new Dictionary<string, string> { ["a"] = "<p>a</p>" }, null, "en",
                new List<string> { "sv" }, "x", new PersonBase(), null, null, null, null, null, DateTime.Today, null);
            Assert.Equal(string.Empty, result.ProjectId);
            Assert.Contains("401", result.ErrorMessage);
            // IsConnected, GetServices, GetProject and CreateProject each log exactly one error,
            // four in all.
            Assert.Equal(4, log.Levels.Count(l => l == LogLevel.Error));
        }

        /// <summary>
        /// Records only the level of each entry, so the test can count errors.
        /// </summary>
        private class ListLog : ILogFacade
        {
            public List<LogLevel> Levels { get; } = new List<LogLevel>();

            public void AddLogentry(LogLevel level, string value, Exception ex = null)
            {
                Levels.Add(level);
            }
        }
    }
}
