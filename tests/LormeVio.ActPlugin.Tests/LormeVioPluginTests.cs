using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Act.UI.Core;
using LormeVio.ActHostExample;
using LormeVio.ActPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LormeVio.ActPlugin.Tests
{
    /// <summary>
    /// The plug-in's jobs on the host example's stand-in ACT! application, with a loopback bridge on a
    /// free port that a connector-runtime.json names; LocalAppData is a temporary folder under Mono.
    /// </summary>
    public sealed class LormeVioPluginTests : IDisposable
    {
        private readonly ActHost _host = new ActHost();
        private readonly DialogUser _user = new DialogUser(line => { });
        private readonly LoopbackBridge _bridge;
        /// <summary>
        /// Field initializers run before the constructor body, so this reads the runtime file
        /// before WriteRuntimePort overwrites it. It is null when no file existed, and Dispose then
        /// deletes the file instead of restoring it.
        /// </summary>
        private readonly string _savedRuntimeFile = File.Exists(ActHost.RuntimeFile) ? File.ReadAllText(ActHost.RuntimeFile) : null;
        private readonly int _port;

        /// <summary>
        /// Runs once, before the first instance is created, so every test's field initializers and
        /// constructor already see the temporary data folder.
        /// </summary>
        static LormeVioPluginTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "lormevio-plugin-tests"));
        }

        public LormeVioPluginTests()
        {
            // Binding port 0 lets the operating system choose a free loopback port; the probe is
            // stopped so that the LoopbackBridge can bind the same port right after.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The runtime port takes precedence over the port in the plug-in's bridgeBaseUrl, as
            // the configuration theory below shows (a runtime port of 6070 turns 47611 into 6070).
            // Writing it is what points the plug-in at this test's bridge.
            WriteRuntimePort(_port);
            _bridge = new LoopbackBridge(_port);
        }

        [Fact]
        public void LoadAddsToolbarCommandsAndUnloadRemovesThem()
        {
            _host.Start();
            // Detail and list commands for company, contact and group, six in all. Both sides are
            // sorted because the order of registration is not part of what is checked.
            string[] commands = { "LormeVio.Company.Detail", "LormeVio.Company.List", "LormeVio.Contact.Detail", "LormeVio.Contact.List", "LormeVio.Group.Detail", "LormeVio.Group.List" };
            Assert.Equal(commands, _host.Application.RegisteredCommands.OrderBy(name => name));
            Assert.Equal(commands, _host.ToolbarButtons().Select(button => button.UniqueName).OrderBy(name => name));

            // Stopping the host unloads the plug-in, which must remove its commands, toolbar
            // buttons and dial icons.
            _host.Stop();
            Assert.Empty(_host.Application.RegisteredCommands);
            Assert.Empty(_host.ToolbarButtons());
            Assert.Empty(_host.DialIcons());
        }

        [Fact]
        public void ToolbarCommandDialsTheNumberPickedInTheDialog()
        {
            _host.Start();
            // The company's number, the third option the dialog offers, so the dial must carry the
            // company as its entity rather than the contact.
            _user.NumberToPick = "+49 30 9876540";
            _host.Application.RunCommand("LormeVio.Contact.Detail");

            // The dialog text lists the options separated by "; ", the labelled ones as "name |
            // label | number".
            Assert.Contains("+49 171 2345678; Anna Müller | Telefon | +49 30 9876543; Müller Haustechnik GmbH | Telefon | +49 30 9876540", _user.Seen[0]);
            string request = Assert.Single(_bridge.Requests);
            // Exactly one request, with the JSON keys in alphabetical order, naming the company's
            // field Company.Phone and act-plugin as the source.
            Assert.Equal("POST /api/actions/dial {\"displayName\":\"Müller Haustechnik GmbH\",\"entityId\":\"" + _host.Company.ID + "\",\"entityType\":\"company\",\"fieldName\":\"Company.Phone\",\"phoneNumber\":\"+49 30 9876540\",\"source\":\"act-plugin\"}", request);
        }

        [Fact]
        public void DialIconsSitInPhoneFieldsAndDialOnClick()
        {
            _host.Start();
            // One icon per phone field, named after the field, in the order Phone then Mobile; the
            // last one is the mobile field.
            Assert.Equal(new[] { "LormeVioDialIcon_Contact.Phone", "LormeVioDialIcon_Contact.Mobile" }, _host.DialIcons().Select(icon => icon.Name));

            ActHost.Click(_host.DialIcons().Last());
            Assert.Contains("\"fieldName\":\"Contact.Mobile\",\"phoneNumber\":\"+49 171 2345678\"", Assert.Single(_bridge.Requests));
        }

        [Fact]
        public void NavigationPipeOpensCompanyAndContact()
        {
            _host.Start();
            // The pipe answers one JSON line with message before success, and a successful company
            // request makes that company current in the application state.
            Assert.Equal("{\"message\":\"ACT!-Firma wurde geöffnet.\",\"success\":true}", NavigationPipe.Send("{\"entityType\":\"company\",\"entityId\":\"" + _host.Company.ID + "\"}"));
            Assert.Same(_host.Company, _host.Application.ApplicationState.CurrentCompany);

            // The entity type is capitalised with a trailing space and the ID is wrapped in
            // braces, yet the contact is still expected to open.
            Assert.Equal("{\"message\":\"ACT!-Kontakt wurde geöffnet.\",\"success\":true}", NavigationPipe.Send("{\"entityType\":\"Contact \",\"entityId\":\"{" + _host.Contact.ID + "}\"}"));
            Assert.Same(_host.Contact, _host.Application.ApplicationState.CurrentContact);
        }

        /// <summary>
        /// Four refusals: a type the pipe does not navigate to, a contact ID that is not found, an
        /// ID the plug-in refuses as invalid, and a JSON array that carries neither field.
        /// </summary>
        [Theory]
        [InlineData("{\"entityType\":\"group\",\"entityId\":\"5d0c3d4e-0a7f-4c2e-9d55-3f1e2b6a7c01\"}", "Der Entity-Typ 'group' wird für ACT!-Navigation nicht unterstützt.")]
        [InlineData("{\"entityType\":\"contact\",\"entityId\":\"5d0c3d4e-0a7f-4c2e-9d55-3f1e2b6a7c01\"}", "Der ACT!-Kontakt konnte nicht geladen werden.")]
        [InlineData("{\"entityType\":\"company\",\"entityId\":\"00000000-0000-0000-0000-000000000000\"}", "ACT!-Navigation hat eine ungültige Entity-ID erhalten.")]
        [InlineData("[1,2]", "ACT!-Navigation benötigt Entity-Typ und Entity-ID.")]
        public void NavigationPipeRefusesBadRequests(string request, string message)
        {
            _host.Start();
            Assert.Equal("{\"message\":\"" + message + "\",\"success\":false}", NavigationPipe.Send(request));
        }

        [Fact]
        public void UnreachableBridgeOffersFirewallRuleAndShowsItsCommandOffWindows()
        {
            _host.Start();
            // Closing the listener leaves nothing on the port, so the click that follows cannot
            // reach the bridge.
            _bridge.Dispose();
            ActHost.Click(_host.DialIcons().First());

            // Seen[0] is the question shown to the user and names the unreachable URL with this
            // test's port. The question names port 6061, while the rule's LocalPort below is the
            // runtime port.
            Assert.Contains("Die LormeVio Bridge unter http://127.0.0.1:" + _port + " ist nicht erreichbar.", _user.Seen[0]);
            Assert.Contains("Soll jetzt eine Windows-Firewall-Regel für Port 6061 angefragt werden?", _user.Seen[0]);
            // The DialogUser answers Yes, and Seen[2] is the text shown afterwards, which off
            // Windows is the PowerShell command itself.
            Assert.Equal("User presses Yes", _user.Seen[1]);
            Assert.EndsWith("PowerShell:\nNew-NetFirewallRule -DisplayName 'LormeVio Connector Bridge Local 6061' -Direction Inbound -Action Allow -Profile Any -Protocol TCP -LocalAddress 127.0.0.1 -LocalPort " + _port, _user.Seen[2]);
        }

        [Theory]
        [InlineData("http://localhost:47611/ignored/path", 0, "http://127.0.0.1:47611")]
        [InlineData("http://example.com:47611", 0, "http://127.0.0.1:6061")]
        [InlineData("https://127.0.0.1:47611", 0, "http://127.0.0.1:6061")]
        [InlineData("http://127.0.0.1:47611", 6070, "http://127.0.0.1:6070")]
        public void ConfigurationKeepsTheBridgeOnLoopbackAndTakesTheConnectorsPort(string bridgeBaseUrl, int runtimePort, string expected)
        {
            // The test rewrites the plug-in's shipped config file next to its assembly and keeps
            // the original text so that the finally block can put it back.
            string configFile = Path.Combine(Path.GetDirectoryName(typeof(LormeVioPlugin).Assembly.Location), "LormeVio.plugin.json");
            string shipped = File.ReadAllText(configFile);
            try
            {
                // The file has no firewall setting, so the assertion on
                // OfferFirewallRuleOnConnectionFailure checks its default.
                File.WriteAllText(configFile, "{\"bridgeBaseUrl\":\"" + bridgeBaseUrl + "\",\"dialPath\":\"api/dial\"}");
                WriteRuntimePort(runtimePort);
                PluginConfiguration configuration = PluginConfiguration.Load();

                Assert.Equal(expected, configuration.GetBridgeDisplayUrl());
                Assert.True(configuration.OfferFirewallRuleOnConnectionFailure);
                // The configured dialPath comes first and api/actions/test-dial follows it as the
                // second endpoint.
                Assert.Equal(new[] { expected + "/api/dial", expected + "/api/actions/test-dial" }, configuration.BuildDialEndpoints().Select(uri => uri.ToString()));
            }
            finally
            {
                // Restores the shipped file even when an assertion fails, because later tests load
                // the same configuration.
                File.WriteAllText(configFile, shipped);
            }
        }

        /// <summary>
        /// Only 404 and 405 on the dial route lead to a second request, to test-dial, which answers
        /// with success. A 500 passes on the body's message, a 503 with an empty body gets a
        /// generated message, and a 200 with success false passes on its message; none of these is
        /// retried.
        /// </summary>
        [Theory]
        [InlineData(404, "", true, "Wahl gestartet", 2)]
        [InlineData(405, "", true, "Wahl gestartet", 2)]
        [InlineData(500, "{\"success\":false,\"message\":\"MicroSIP läuft nicht.\"}", false, "MicroSIP läuft nicht.", 1)]
        [InlineData(503, "", false, "Bridge antwortete mit HTTP 503.", 1)]
        [InlineData(200, "{\"success\":false,\"message\":\"Besetzt.\"}", false, "Besetzt.", 1)]
        public void DialerFallsBackToTheLegacyPathOnlyWhenTheDialRouteIsMissing(int status, string body, bool success, string message, int requests)
        {
            // Only the dial route gets the case's status and body; every other path, test-dial
            // included, gets the default success answer.
            _bridge.Answer = path => path == "/api/actions/dial" ? Tuple.Create(status, body) : Tuple.Create(200, "{\"success\":true,\"message\":\"Wahl gestartet\"}");
            // The dialer runs without the host being started, using the shipped configuration and
            // the runtime file that names this test's bridge.
            BridgeDialResult result = new BridgeDialer(PluginConfiguration.Load()).Dial(new PhoneSelectionOption { PhoneNumber = "+49 30 1234" });

            Assert.Equal(success, result.Success);
            Assert.Equal(message, result.Message);
            // The bridge was reachable in every case, so no firewall rule is offered.
            Assert.False(result.OfferFirewallRule);
            // Each recorded request is "METHOD path body", so field 1 is the path; Take(requests)
            // keeps only the paths expected for this case.
            Assert.Equal(new[] { "/api/actions/dial", "/api/actions/test-dial" }.Take(requests), _bridge.Requests.Select(request => request.Split(' ')[1]));
        }

        public void Dispose()
        {
            // The host is stopped first so that the plug-in unloads before the dialog user and the
            // bridge it talks to go away.
            _host.Stop();
            _user.Dispose();
            _bridge.Dispose();
            _host.Dispose();
            // Restores the runtime file as it was before the test, or deletes it if the test
            // created it.
            if (_savedRuntimeFile == null)
            {
                File.Delete(ActHost.RuntimeFile);
            }
            else
            {
                File.WriteAllText(ActHost.RuntimeFile, _savedRuntimeFile);
            }
        }

        private static void WriteRuntimePort(int port)
        {
            // The data folder under the temporary XDG_DATA_HOME may not exist yet, so it is
            // created before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(ActHost.RuntimeFile));
            File.WriteAllText(ActHost.RuntimeFile, "{\"port\":" + port + ",\"url\":\"http://127.0.0.1:" + port + "\"}");
        }
    }
}
