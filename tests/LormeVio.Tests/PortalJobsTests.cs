/*
 * PortalStandInFixture starts the portal app in-process on a free loopback port, together with a
 * Mistral app. It hands out ConnectorSettings and PortalEventPublisher instances aimed at that
 * portal, and each test class shares one fixture through IClassFixture. PortalJobsTests builds the
 * connector's portal-facing services by hand against the fixture, or, for licence and
 * provisioning, hosts their HTTP routes on a second loopback app. It then checks the returned
 * results and what the portal store recorded. The final theory puts ReplyHandler in place of the
 * network to drive the publisher's error reporting one status code at a time.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Routing;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.License;
using LormeVio.Connector.MicroSip.Windows.Services.Provisioning;
using LormeVio.Contracts.Calls;
using LormeVio.Stubs.MistralStandIn;
using LormeVio.Stubs.PortalStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The portal stand-in, started in-process on a free loopback port for the portal tests, with the
/// Mistral stand-in that its AI settings hand out. The Mistral stand-in is one for the whole test run:
/// the connector caches the portal's AI settings in the shared data folder, so every portal stand-in
/// hands out the same Mistral address.
/// </summary>
public sealed class PortalStandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Being a static Lazy, the Mistral app starts once for the whole test run however many
    /// fixtures are created, and no fixture disposes it.
    /// </summary>
    private static readonly Lazy<Task<WebApplication>> Mistral = new(async () =>
    {
        // Port 0 lets the operating system pick a free port, and the actual address is read from
        // Urls after the app starts.
        var mistral = MistralStandInApp.Build(["--port", "0", "--Logging:LogLevel:Default", "Warning"]);
        await mistral.StartAsync();
        return mistral;
    });

    private WebApplication _app = null!;

    /// <summary>
    /// Holds a value only after InitializeAsync has started the app and its URL is bound.
    /// </summary>
    public string BaseUrl => _app.Urls.First();

    public string MistralUrl { get; private set; } = string.Empty;

    public PortalStore Store => _app.Services.GetRequiredService<PortalStore>();

    public async Task InitializeAsync()
    {
        MistralUrl = (await Mistral.Value).Urls.First();
        // The tenant and API key given here match Settings(), and the portal receives the Mistral
        // URL to hand out in its AI settings.
        _app = PortalStandInApp.Build(["--port", "0", "--tenant", "T1", "--api-key", "key-1", "--mistral-url", MistralUrl,
            "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Defaults to the key the portal was started with, and a test passes a different key when it
    /// needs the portal to refuse.
    /// </summary>
    public ConnectorSettings Settings(string apiKey = "key-1") =>
        new() { PortalBaseUrl = BaseUrl, ApiKey = apiKey, TenantIdentifier = "T1", ClientId = "PC-1" };

    /// <summary>
    /// A custom handler takes the place of the network in the error tests, and without settings the
    /// fixture's own are wrapped in a SettingsStub.
    /// </summary>
    public PortalEventPublisher Publisher(IConnectorSettingsStore? settings = null, HttpMessageHandler? handler = null) =>
        new(handler is null ? new HttpClient() : new HttpClient(handler), settings ?? new SettingsStub(Settings()),
            NullLogger<PortalEventPublisher>.Instance);
}

/// <summary>
/// The portal-backed jobs through the connector's own classes against the portal stand-in, then the
/// publisher's error paths against an in-test handler.
/// </summary>
public sealed class PortalJobsTests(PortalStandInFixture portal) : IClassFixture<PortalStandInFixture>, IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-portal-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Portal_connection_test_reaches_the_portal()
    {
        var result = await portal.Publisher().TestConnectionAsync(CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.Contains("HTTP 200", result.Message);
    }

    [Fact]
    public async Task Licence_refresh_stays_blocked_with_the_portals_refusal()
    {
        // await using shuts down the connector host when the test ends.
        await using var api = await StartConnectorApiAsync(new SettingsStub(portal.Settings()));

        var licence = await PostAsync(api, "/api/license/refresh");

        // The portal reports that the tenant has no subscription, so the licence stays blocked and
        // is attributed to the connector-self source.
        Assert.Equal(("NoSubscription", true, "connector-self"),
            (licence.GetProperty("status").GetString(), licence.GetProperty("isBlocked").GetBoolean(), licence.GetProperty("source").GetString()));
        Assert.StartsWith("Für diesen Mandanten ist kein LormeVio-Abo aktiv.", licence.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Trial_extension_is_refused()
    {
        await using var api = await StartConnectorApiAsync(new SettingsStub(portal.Settings()));
        await PostAsync(api, "/api/license/refresh");

        using var client = new HttpClient { BaseAddress = new Uri(api.Urls.First()) };
        using var response = await client.PostAsync("/api/license/extend-trial", null);
        // Asked directly, the portal says the endpoint exists but has no trial extension to offer,
        // while the connector route answers with 409 Conflict.
        var portalAnswer = await portal.Publisher().ExtendTrialAsync(7, CancellationToken.None);

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Equal((false, true, "trial_extension_unavailable"), (portalAnswer.Success, portalAnswer.EndpointAvailable, portalAnswer.ErrorCode));
    }

    [Fact]
    public async Task Terms_acceptance_reaches_the_portal()
    {
        var settings = new SettingsStub(portal.Settings() with
        {
            TermsAccepted = true, TermsVersion = "2026-01", TermsAcceptedBy = "Anna Berger", TermsAcceptedAt = "2026-01-05T08:00:00Z",
        });
        var service = new TermsAcceptanceService(settings, portal.Publisher(settings), HttpClients(), NullLogger<TermsAcceptanceService>.Instance);

        var result = await service.SubmitAcceptanceAsync(CancellationToken.None);

        Assert.True(result.Success, result.Message);
        // Read runs one function over the store's data and returns its result, which here is two
        // lists.
        var (activities, terms) = portal.Store.Read(d => (d.Activities.Select(a => a.Subject).ToList(),
            d.TermsAcceptances.Select(t => t.GetProperty("termsVersion").GetString()).ToList()));
        // The acceptance appears as an activity whose subject names the client id, and the terms
        // version is stored as well.
        Assert.Contains("LormeVio Nutzungsbedingungen akzeptiert (PC-1)", activities);
        Assert.Contains("2026-01", terms);
    }

    [Fact]
    public async Task Feedback_is_sent_and_a_buffered_one_resent()
    {
        // ClosedLoopbackUrl points at a port with no listener, so the first submission cannot
        // reach the portal and is buffered in the temporary folder.
        var settings = new SettingsStub(portal.Settings() with { PortalBaseUrl = ClosedLoopbackUrl() });
        var service = new FeedbackSubmissionService(settings, HttpClients(), NullLogger<FeedbackSubmissionService>.Instance, _folder);

        var buffered = await service.SubmitAsync(new FeedbackSubmissionRequest { Subject = "Offline", Message = "gepuffert" }, CancellationToken.None);
        // The same stub now returns the reachable portal, and the next submission and the retries
        // use it.
        await settings.SaveAsync(portal.Settings(), CancellationToken.None);
        var sent = await service.SubmitAsync(new FeedbackSubmissionRequest { Subject = "Online", Message = "direkt" }, CancellationToken.None);
        // The first retry resends the one buffered entry and the second finds nothing left, giving
        // counts of 1 and then 0.
        var resent = await service.RetryPendingAsync(CancellationToken.None);
        var resentAgain = await service.RetryPendingAsync(CancellationToken.None);

        Assert.Equal((false, true, 1, 0), (buffered!.PortalDelivered, sent!.PortalDelivered, resent, resentAgain));
        var references = portal.Store.Read(d => d.Feedback.Select(f => f.GetProperty("referenceId").GetString()).ToList());
        // Each reference id shows up in the portal exactly once, so the resend did not create a
        // duplicate.
        Assert.Single(references, r => r == buffered.ReferenceId);
        Assert.Single(references, r => r == sent.ReferenceId);
    }

    [Fact]
    public async Task Call_event_is_forwarded_with_the_queue_retry_rules()
    {
        var pending = Path.Combine(_folder, "pending-calls");
        var publisher = portal.Publisher();
        var permissions = new ConnectorPermissionsService(publisher, NullLogger<ConnectorPermissionsService>.Instance, Path.Combine(_folder, "permissions.json"));
        // Permissions are loaded once before either forwarder runs.
        await permissions.GetAsync(CancellationToken.None);
        var forwarder = new CallJournalPortalForwarder(publisher, permissions, NullLogger<CallJournalPortalForwarder>.Instance, pending);
        // A second forwarder on the same queue folder and permissions, but with a key the portal
        // refuses.
        var withRejectedKey = new CallJournalPortalForwarder(
            portal.Publisher(new SettingsStub(portal.Settings("wrong-key"))), permissions, NullLogger<CallJournalPortalForwarder>.Instance, pending);

        await forwarder.EnqueueAsync(Call("call-a"), CancellationToken.None);
        await forwarder.EnqueueAsync(Call("call-b"), CancellationToken.None);
        // A 401 stops the flush after the first entry.
        var rejected = await withRejectedKey.FlushPendingAsync(CancellationToken.None);
        // An entry that failed ten times is dropped unsent.
        File.WriteAllText(Path.Combine(pending, "call-c.json"), JsonSerializer.Serialize(
            new { callId = "call-c", externalCallId = "call-c", phoneNumber = "+4930123456", failedAttempts = 10 }));
        // With the valid key, call-a and call-b are sent and the over-limit call-c is skipped,
        // which leaves the queue empty.
        var flushed = await forwarder.FlushPendingAsync(CancellationToken.None);

        Assert.Equal("Anruflisten-Sync: 0 gesendet, 1 fehlgeschlagen, 0 übersprungen.", rejected.Message);
        Assert.Equal("Anruflisten-Sync: 2 gesendet, 0 fehlgeschlagen, 1 übersprungen.", flushed.Message);
        Assert.Equal(0, forwarder.PendingCount);
        var stored = portal.Store.Read(d => d.CallEvents.Select(c => c.ExternalCallId).ToList());
        // The portal store is shared across the class's tests, so the ids are filtered by prefix
        // and sorted; call-c never reaches the store.
        Assert.Equal(["call-a", "call-b"], stored.Where(id => id.StartsWith("call-")).Order());
    }

    [Fact]
    public async Task Ai_and_compliance_settings_are_resolved_with_the_quota_check()
    {
        var settings = new SettingsStub(portal.Settings());
        var publisher = portal.Publisher(settings);
        var resolver = new ConnectorAiSettingsResolver(settings, publisher,
            new PortalAiSettingsCacheService(publisher, NullLogger<PortalAiSettingsCacheService>.Instance, Path.Combine(_folder, "ai.json"), () => DateTimeOffset.UtcNow),
            new TranscriptionQuotaStore(Path.Combine(_folder, "usage.json"), NullLogger<TranscriptionQuotaStore>.Instance),
            NullLogger<ConnectorAiSettingsResolver>.Instance);

        var ai = await resolver.GetResolvedSettingsAsync(CancellationToken.None);
        // The same recording id, checked before and after registration: at first it is allowed and
        // not yet counted, and afterwards it is allowed and marked as already counted.
        var before = await resolver.CanProcessAsync("rec-ai-1", 120, CancellationToken.None);
        var usage = await resolver.RegisterProcessedAsync("rec-ai-1", 120, CancellationToken.None);
        var again = await resolver.CanProcessAsync("rec-ai-1", 120, CancellationToken.None);
        var compliance = await new ConnectorComplianceResolver(publisher, NullLogger<ConnectorComplianceResolver>.Instance)
            .GetResolvedSettingsAsync(await settings.GetAsync(CancellationToken.None), CancellationToken.None);

        // The AI settings come from the portal, with the Mistral address the fixture started and
        // its key.
        Assert.Equal(("portal", portal.MistralUrl, "standin-mistral-key"), (ai.Source, ai.MistralBaseUrl, ai.MistralApiKey));
        Assert.Equal((true, false, true, true), (before.Allowed, before.AlreadyCounted, again.Allowed, again.AlreadyCounted));
        Assert.True(usage.UsedSeconds >= 120);
        // Compliance also comes from the portal, in observe mode, and its endpoint is reported as
        // available.
        Assert.Equal(("portal", "observe", true), (compliance.Source, compliance.EnforcementMode, compliance.EndpointAvailable));
    }

    [Fact]
    public async Task Provisioning_applies_the_portals_sip_account()
    {
        var settings = new SettingsStub(portal.Settings());
        await using var api = await StartConnectorApiAsync(settings);

        var applied = await PostAsync(api, "/api/provisioning/apply");
        // A second apply, called on the service directly with false and "timer", reports UpToDate
        // because the first apply already stored the applied version.
        var again = await api.Services.GetRequiredService<IPortalProvisioningService>().ApplyAsync(false, "timer", CancellationToken.None);
        var saved = await settings.GetAsync(CancellationToken.None);

        Assert.Equal(("Applied", 1, "anna.berger@example.test"), (applied.GetProperty("outcome").GetString(),
            applied.GetProperty("sipAccountsApplied").GetInt32(), applied.GetProperty("appliedPortalUser").GetString()));
        Assert.Equal(PortalProvisioningOutcome.UpToDate, again.Outcome);
        // The portal's SIP account becomes the active profile portal-1001 and sets the SIP server,
        // the applied version 1 is stored, and the wizard is marked completed.
        Assert.Equal(("portal-1001", "127.0.0.1", "1"), (saved.ActiveMicroSipProfileId, saved.SipServer, saved.PortalProvisioningAppliedVersion));
        Assert.NotNull(saved.WizardState.CompletedAt);
    }

    [Theory]
    [InlineData(401, """{"error":{"code":"invalid_api_key","message":"Key ungültig"}}""", true, false, "HTTP 401 (invalid_api_key): Key ungültig")]
    [InlineData(403, """{"error":{"code":"tenant_mismatch"}}""", true, false, "HTTP 403 (tenant_mismatch)")]
    [InlineData(404, "", false, true, "HTTP 404")]
    [InlineData(0, "", false, true, "Portal nicht erreichbar")]
    [InlineData(200, "<html>", true, true, "kein gültiges JSON")]
    public async Task Publisher_reports_portal_errors(int status, string body, bool endpointAvailable, bool keyValid, string message)
    {
        // ReplyHandler answers every request the same way, so only its status and body decide the
        // result.
        var self = await portal.Publisher(handler: new ReplyHandler(status, body)).FetchConnectorSelfAsync(CancellationToken.None);

        Assert.Equal((false, endpointAvailable, keyValid), (self.Success, self.EndpointAvailable, self.KeyValid));
        Assert.Contains(message, self.Message);
    }

    /// <summary>The connector's licence and provisioning routes on a loopback host, behind no gate.</summary>
    private async Task<WebApplication> StartConnectorApiAsync(SettingsStub settings)
    {
        // The publisher shares the given settings stub, so whatever provisioning saves can be read
        // back from that stub.
        var publisher = portal.Publisher(settings);
        var builder = WebApplication.CreateBuilder();
        // Port 0 binds a free loopback port, and the actual URL is read from api.Urls.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        // Provides IHttpClientFactory for the services the container builds, such as
        // PortalProvisioningService.
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton<IConnectorSettingsStore>(settings);
        builder.Services.AddSingleton<IPortalEventPublisher>(publisher);
        builder.Services.AddSingleton<IConnectorPermissionsService>(new ConnectorPermissionsService(
            publisher, NullLogger<ConnectorPermissionsService>.Instance, Path.Combine(_folder, "permissions.json")));
        builder.Services.AddSingleton<ILicenseStateService>(sp => new LicenseStateService(settings, sp.GetRequiredService<IConnectorPermissionsService>(),
            publisher, NullLogger<LicenseStateService>.Instance, Path.Combine(_folder, "license-state.json")));
        builder.Services.AddSingleton<IPortalProvisioningService, PortalProvisioningService>();
        var app = builder.Build();
        // Maps only the licence and provisioning routes, under /api.
        app.MapGroup("/api").MapConnectorLicenseRoutes().MapConnectorProvisioningRoutes();
        await app.StartAsync();
        return app;
    }

    private static async Task<JsonElement> PostAsync(WebApplication api, string path)
    {
        using var client = new HttpClient { BaseAddress = new Uri(api.Urls.First()) };
        using var response = await client.PostAsync(path, null);
        // The response body is parsed as JSON whatever the status code.
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// A short-lived container whose only job is to supply an IHttpClientFactory to the services
    /// built by hand.
    /// </summary>
    private static IHttpClientFactory HttpClients() =>
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    /// <summary>
    /// Every call gets the same number and client id, and only ExternalCallId differs.
    /// </summary>
    private static CallEventRequest Call(string id) =>
        new() { Direction = "Inbound", PhoneNumber = "+4930123456", ExternalCallId = id, DurationSeconds = 42, ClientId = "PC-1" };

    /// <summary>
    /// Starting a listener on port 0 reveals a free port, and stopping it leaves nothing listening
    /// there, so connections to the returned URL are refused unless another process takes the port
    /// in between.
    /// </summary>
    private static string ClosedLoopbackUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>Answers every request with the status and body given; status 0 fails the connection.</summary>
    private sealed class ReplyHandler(int status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// HttpClient callers see an HttpRequestException when a connection is refused, so status 0
        /// behaves like an unreachable portal.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            status == 0
                ? throw new HttpRequestException("Verbindung abgelehnt.")
                : Task.FromResult(new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });
    }
}
