/*
 * Starts the connector as Program does, on a port chosen by the system, and checks the running-url
 * file, the licence state and the gate in front of the routes. Other tests cover the fallback to a
 * free port, the auto-start launch switch, in-call control through the route pipeline, cleaning of
 * transfer targets and the gate's list of exempt paths. The two start tests use the real data
 * folder under local app data, where the runtime file is written.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Text.Json;
using ConnectorProgram = LormeVio.Connector.MicroSip.Windows.Program;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Routing;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Contracts.Routes;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The connector's start as Program runs it: host, running-url file, port choice, auto-start
/// launch and the licence gate in front of the routes.
/// </summary>
public sealed class ConnectorStartTests
{
    /// <summary>
    /// The folder where a started connector writes its runtime file, and the same one the resolver
    /// reads from.
    /// </summary>
    private static readonly string DataRoot = Path.Combine(TestEnvironment.LocalAppData, "LormeVio Bridge", "data");

    [Fact]
    public async Task Start_pins_its_url_and_a_blocked_licence_locks_the_job_routes()
    {
        // Port 0 lets the operating system pick a free port. CreateApp returns null for an
        // auto-start launch with auto-start off, which does not apply here.
        var app = ConnectorProgram.CreateApp(["--urls", "http://127.0.0.1:0"])!;
        await using (app)
        {
            await ConnectorProgram.StartAsync(app, CancellationToken.None);
            // Start writes the runtime file, which holds the URL and the port actually bound.
            using var runtime = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataRoot, BridgePortResolver.RuntimeFileName)));
            var url = runtime.RootElement.GetProperty("url").GetString()!;
            Assert.Equal(url, BridgePortResolver.TryReadRunningUrl(DataRoot));
            // The port in the file is the one actually bound, not the 0 that was requested.
            Assert.NotEqual(0, runtime.RootElement.GetProperty("port").GetInt32());

            using var client = new HttpClient { BaseAddress = new Uri(url) };
            // No portal key yet: the offline evaluation at start blocks, and says why.
            var state = await client.GetFromJsonAsync<JsonElement>("/api/license/state");
            Assert.True(state.GetProperty("isBlocked").GetBoolean());
            Assert.Equal("KeyMissing", state.GetProperty("status").GetString());

            // Hangup is a job route, so the blocked licence answers with the gate's locked status
            // code.
            var locked = await client.PostAsync("/api/actions/call/hangup", null);
            Assert.Equal((HttpStatusCode)LicenseGateMiddleware.LockedStatusCode, locked.StatusCode);
            var body = await locked.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("license_blocked", body.GetProperty("error").GetString());
            // The message prefix states that the bridge is blocked, followed by the reason.
            Assert.StartsWith("Bridge gesperrt: ", body.GetProperty("message").GetString());
            await app.StopAsync();
        }
    }

    [Fact]
    public async Task App_page_is_served_at_app_while_the_licence_is_blocked()
    {
        var app = ConnectorProgram.CreateApp(["--urls", "http://127.0.0.1:0"])!;
        await using (app)
        {
            await ConnectorProgram.StartAsync(app, CancellationToken.None);
            // Once the host has started, app.Urls holds the bound address.
            using var client = new HttpClient { BaseAddress = new Uri(app.Urls.First()) };
            Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/license/state")).GetProperty("isBlocked").GetBoolean());

            // The app page is exempt from the gate, so it loads even while the licence is blocked.
            var page = await client.GetAsync("/app/");
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Contains("<script src=\"app.js\">", await page.Content.ReadAsStringAsync());
            var script = await client.GetAsync("/app/app.js");
            Assert.Equal(HttpStatusCode.OK, script.StatusCode);
            // The script queries the licence state, so the page can show the block itself.
            Assert.Contains("/license/state", await script.Content.ReadAsStringAsync());
            await app.StopAsync();
        }
    }

    [Fact]
    public void Port_falls_back_to_the_next_free_one_in_the_bridge_range()
    {
        // With no configured URL, the resolver picks the first free port of the bridge range.
        var first = new Uri(BridgePortResolver.ResolveListenUrl(null)).Port;
        // Occupying that port on loopback forces the next resolution to skip it.
        var taken = new TcpListener(IPAddress.Loopback, first);
        taken.Start();
        try
        {
            var next = new Uri(BridgePortResolver.ResolveListenUrl(null)).Port;
            // The fallback port lies above the taken one and no higher than the range maximum.
            Assert.InRange(next, first + 1, BridgeDefaults.MaxPort);
        }
        finally
        {
            // Releases the port even if the assertion fails.
            taken.Stop();
        }

        // A configured URL keeps its port, and the host is always loopback.
        Assert.Equal("http://127.0.0.1:7001", BridgePortResolver.ResolveListenUrl("http://localhost:7001/"));
    }

    [Fact]
    public void Autostart_launch_ends_when_auto_start_is_off()
    {
        var settingsFile = Path.Combine(Directory.CreateTempSubdirectory("lormevio-autostart-").FullName, "connector-settings.json");
        // A settings file whose only setting turns auto-start off.
        File.WriteAllText(settingsFile, """{"settings":{"runOnStartup":false}}""");

        // An auto-start launch with auto-start off makes CreateApp return null, so no host is
        // built.
        Assert.Null(ConnectorProgram.CreateApp(["--ConnectorSite:SettingsFilePath=" + settingsFile, AutoStartLaunch.Argument]));
    }

    [Fact]
    public async Task In_call_control_checks_the_digits_and_needs_a_running_softphone()
    {
        await using var app = RoutePipeline.Connector(Directory.CreateTempSubdirectory("lormevio-callcontrol-").FullName);
        var pipeline = new RoutePipeline(app);

        // "12a" contains a letter and is rejected as invalid DTMF input.
        var dtmf = await pipeline.SendAsync("POST", "/api/actions/call/dtmf", new { digits = "12a" });
        Assert.Contains("DTMF-Eingabe ungültig", dtmf.Body);
        // The default MicroSIP path does not exist here, so no command is sent.
        var hangup = await pipeline.SendAsync("POST", "/api/actions/call/hangup");
        // The response is 200 even though the softphone is missing; the failure is reported in the
        // body.
        Assert.Equal(HttpStatusCode.OK, hangup.Status);
        Assert.Contains("MicroSIP wurde nicht gefunden.", hangup.Body);
        Assert.Contains("\"isCallActive\":false", (await pipeline.SendAsync("GET", "/api/call/state")).Body);
    }

    /// <summary>
    /// The first case keeps +493012345 with brackets, spaces and hyphen removed. With national
    /// conversion, +49 becomes 0, giving 03012345. The slash and spaces are dropped but # is kept,
    /// and input of separators only yields an empty string.
    /// </summary>
    [Theory]
    [InlineData("+49 (30) 123-45", false, "+493012345")]
    [InlineData("+49 (30) 123-45", true, "03012345")]
    [InlineData("0171 / 2345 #", false, "01712345#")]
    [InlineData(" - ", false, "")]
    public void Transfer_target_is_cleaned_like_a_dial_and_follows_the_dial_rules(string input, bool national, string expected)
        => Assert.Equal(expected, MicroSipCallControlService.PrepareDialTarget(input, new ConnectorSettings { ConvertInternationalToNational = national }));

    /// <summary>
    /// "/api/config/act-web" is refused while "/api/config" passes, so sub-paths of the config
    /// route are not exempt. "/application" is refused although it begins with "/app". A null path
    /// is never exempt.
    /// </summary>
    [Theory]
    [InlineData("/app/index.html", true)]
    [InlineData("/api/license/extend-trial", true)]
    [InlineData("/api/config", true)]
    [InlineData("/api/provisioning/apply", true)]
    [InlineData("/api/actions/accept-terms", true)]
    [InlineData("/api/actions/dial", false)]
    [InlineData("/api/hooks/microsip", false)]
    [InlineData("/api/config/act-web", false)]
    [InlineData("/application", false)]
    [InlineData(null, false)]
    public void Gate_lets_through_only_what_a_blocked_user_needs(string? path, bool exempt)
    {
        Assert.Equal(exempt, LicenseGatePolicy.IsExempt(path, isDevelopment: false));
        // Development unlocks nothing more.
        Assert.Equal(exempt, LicenseGatePolicy.IsExempt(path, isDevelopment: true));
    }
}
