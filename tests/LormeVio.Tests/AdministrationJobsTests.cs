using System.Net;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.HostedServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Contracts.Contacts;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The administration facade behind the settings, status, hook, contact and history-queue routes,
/// through the program's own registration and router (without the licence gate), against the
/// portal stand-in and a copy of the MicroSIP stand-in in a folder of each test's own.
/// </summary>
public sealed class AdministrationJobsTests(PortalStandInFixture portal) : IClassFixture<PortalStandInFixture>, IAsyncLifetime
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder, settings file
    /// and microsip.ini, and DisposeAsync deletes the folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-admin-").FullName;
    private WebApplication _app = null!;
    private RoutePipeline _pipeline = null!;

    private string StandIn => Path.Combine(_folder, OperatingSystem.IsWindows() ? "MicroSipStandIn.exe" : "MicroSipStandIn");

    private IConnectorAdministrationService Admin => _app.Services.GetRequiredService<IConnectorAdministrationService>();

    private IConnectorSettingsStore Store => _app.Services.GetRequiredService<IConnectorSettingsStore>();

    public async Task InitializeAsync()
    {
        // Both stores are built by hand with paths in the test folder, so contacts and history
        // queue entries written by one test stay inside that folder.
        _app = RoutePipeline.Connector(_folder, services => services
            .AddSingleton<ILocalContactDirectoryStore>(
                new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, Path.Combine(_folder, "local-contacts.json")))
            .AddSingleton<IActCallHistoryStore>(
                new ActCallHistoryStore(NullLogger<ActCallHistoryStore>.Instance, Path.Combine(_folder, "act-call-history.json"))));
        _pipeline = new RoutePipeline(_app);
        await Store.SaveAsync(portal.Settings() with { MicroSipExecutablePath = StandIn }, None);
    }

    public async Task DisposeAsync()
    {
        await _app.Services.GetRequiredService<IMicroSipProcessService>().StopIfRunningAsync(None);
        await _app.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Settings_put_to_the_config_route_are_read_back_and_written_into_microsip()
    {
        var loaded = Json<ConnectorSettings>((await _pipeline.SendAsync("GET", "/api/config")).Body);
        // Sends back the settings just read with only the SIP fields changed, so the PUT does not
        // reset the other settings.
        var put = await _pipeline.SendAsync("PUT", "/api/config", loaded with { SipServer = "pbx.example.test", SipUsername = "1001", SipPassword = "geheim" });
        var read = Json<ConnectorSettings>((await _pipeline.SendAsync("GET", "/api/config")).Body);

        Assert.Equal(HttpStatusCode.OK, put.Status);
        Assert.Equal(("pbx.example.test", "1001"), (read.SipServer, read.SipUsername));
        // The SIP username must also reach the active MicroSIP profile, not only the flat
        // settings.
        Assert.Equal("1001", read.MicroSipProfiles.Single(p => p.ProfileId == read.ActiveMicroSipProfileId).SipUsername);
        // Saving through the route also writes microsip.ini in the folder, where the username and
        // server appear as key=value lines.
        var ini = File.ReadAllText(Path.Combine(_folder, "microsip.ini"));
        Assert.Contains("username=1001", ini);
        Assert.Contains("server=pbx.example.test", ini);
    }

    [Fact]
    public async Task Status_reports_the_call_client_and_the_quick_status_repeats_the_last_probes()
    {
        var quickBefore = Json<ConnectorStatusSnapshot>((await _pipeline.SendAsync("GET", "/api/status/quick")).Body);
        var status = Json<ConnectorStatusSnapshot>((await _pipeline.SendAsync("GET", "/api/status")).Body);
        var quickAfter = Json<ConnectorStatusSnapshot>((await _pipeline.SendAsync("GET", "/api/status/quick")).Body);

        Assert.Equal(("microsip", true, false), (status.SelectedCallClientKind, status.MicroSipExecutableExists, status.MicroSipRunning));
        Assert.Equal(Path.Combine(_folder, "connector-settings.json"), status.SettingsFilePath);
        Assert.Equal(("portal", true), (status.AiSettings!.Source, status.AiSettings.MistralApiKeyConfigured));
        Assert.NotNull(status.ComplianceSettings);
        Assert.NotNull(status.AudioAutomationStatus);
        // Before any full status has run, the quick status has no AI settings; after one it
        // repeats what the full status found, so it shows stored probe results without probing
        // again.
        Assert.Null(quickBefore.AiSettings);
        Assert.Equal("portal", quickAfter.AiSettings!.Source);
    }

    [Fact]
    public async Task Portal_test_passes_with_the_key_and_fails_with_a_wrong_one()
    {
        var passed = await Admin.TestPortalConnectionAsync(None);
        await Store.SaveAsync(await Store.GetAsync(None) with { ApiKey = "wrong-key" }, None);
        var failed = await Admin.TestPortalConnectionAsync(None);

        Assert.True(passed.Success, passed.Message);
        Assert.False(failed.Success);
        Assert.Contains("401", failed.Message);
        // Assert.Same requires the quick status to hold the very result object the last portal
        // test returned.
        Assert.Same(failed, (await Admin.GetQuickStatusAsync(None)).LastPortalProbe);
    }

    [Fact]
    public async Task Dial_route_reaches_the_stand_in_opens_a_protocol_session_and_no_restart_drops_the_call()
    {
        var process = _app.Services.GetRequiredService<IMicroSipProcessService>();

        // The number has spaces around it. The call history stores it without any spaces
        // (0307770101), while the protocol session keeps the inner space (030 7770101).
        var (status, body) = await _pipeline.SendAsync("POST", "/api/actions/dial", new TestDialRequest
        {
            PhoneNumber = " 030 7770101 ", DisplayName = "Clara Hahn", EntityType = "contact", EntityId = "4711", Source = "act-sdk",
        });
        var dialled = Json<ConnectorActionResult>(body);
        // The history entry appears asynchronously after the dial returns, so the test polls until
        // there is exactly one entry.
        await MicroSipJobsTests.EventuallyAsync(async () => (await process.GetCallHistoryAsync(None)).Items.Count == 1);
        var session = (await _app.Services.GetRequiredService<CallProtocolWindowService>().GetWorkspaceSnapshotAsync(None))
            .Sessions.Single(s => s.PhoneNumber == "030 7770101");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(dialled.Success, dialled.Message);
        Assert.Equal("0307770101", (await process.GetCallHistoryAsync(None)).Items.Single().PhoneNumber);
        Assert.Equal(("Clara Hahn", "Outbound"), (session.DisplayName, session.Direction));

        // With a call in progress both the apply-and-restart and the plain restart are refused,
        // and the refusal message mentions the conversation.
        var duringCall = await Admin.ApplyMicroSipConfigurationAndRestartAsync(None);
        Assert.False(duringCall.Success);
        Assert.Contains("Gesprächs", duringCall.Message);
        Assert.False((await Admin.RestartMicroSipAsync(None)).Success);

        await _app.Services.GetRequiredService<IMicroSipCallControlService>().HangUpAsync(None);
        // The restart is tried again only after every history entry has an end time, at which
        // point it succeeds and MicroSIP is running again.
        await MicroSipJobsTests.EventuallyAsync(async () => (await process.GetCallHistoryAsync(None)).Items.All(c => c.EndedAt is not null));
        var restarted = await Admin.ApplyMicroSipConfigurationAndRestartAsync(None);
        Assert.True(restarted.Success, restarted.Message);
        await MicroSipJobsTests.EventuallyAsync(() => process.IsRunningAsync(None));
    }

    [Fact]
    public async Task Hook_call_start_marks_the_call_and_starts_act_and_call_end_clears_it()
    {
        var marker = Path.Combine(_folder, "act-started.txt");
        var act = Path.Combine(_folder, "act.sh");
        // Off Windows a shell script stands in for ACT! and writes the arguments it was started
        // with to the marker file. On Windows no file is created at that path, so only the call
        // marking is checked there.
        if (!OperatingSystem.IsWindows())
        {
            File.WriteAllText(act, $"#!/bin/sh\necho \"$@\" > '{marker}'\n");
            File.SetUnixFileMode(act, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        await Store.SaveAsync(await Store.GetAsync(None) with { AutoStartActOnIncomingCall = true, ActExecutablePath = act }, None);
        var runtime = _app.Services.GetRequiredService<IConnectorRuntimeState>();

        var started = await _pipeline.SendAsync("POST", "/api/hooks/microsip", new { eventType = "call-start", parameter = "+49301234567" });
        // call-start sets IsCallActive before the hook's answer comes back, and the answer reports
        // the event as accepted.
        Assert.Equal((HttpStatusCode.OK, true), (started.Status, runtime.IsCallActive));
        Assert.Contains("\"accepted\":true", started.Body);
        if (!OperatingSystem.IsWindows())
        {
            // ACT! is started asynchronously, so the marker file is polled for.
            await MicroSipJobsTests.EventuallyAsync(() => Task.FromResult(File.Exists(marker)));
        }

        await _pipeline.SendAsync("POST", "/api/hooks/microsip", new { eventType = "call-end", parameter = "+49301234567" });
        // call-end for the same number clears the active call mark.
        Assert.False(runtime.IsCallActive);
    }

    [Fact]
    public async Task Local_contacts_put_are_read_back()
    {
        // Two entries given positionally; the second has an extra number in the fourth field and a
        // company in the sixth.
        ContactDirectoryEntryResponse[] contacts =
        [
            new("Ben Krause", "030 555", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "ben-1", false),
            new("Cleo Wirth", "089 777", string.Empty, "0171 9", string.Empty, "Wirth KG", string.Empty, "cleo-1", true),
        ];

        var put = await _pipeline.SendAsync("PUT", "/api/local-contacts", contacts);
        var read = Json<ContactDirectoryEntryResponse[]>((await _pipeline.SendAsync("GET", "/api/local-contacts")).Body);

        Assert.Equal(HttpStatusCode.OK, put.Status);
        // Both entries come back in the order they were put.
        Assert.Equal([("Ben Krause", "030 555"), ("Cleo Wirth", "089 777")], read.Select(c => (c.Name, c.Number)));
        // The quick status counts the stored local contacts.
        Assert.Equal(2, (await Admin.GetQuickStatusAsync(None)).LocalContactsCount);
    }

    [Fact]
    public async Task Act_history_queue_is_listed_with_completed_entries_and_cleared()
    {
        var store = _app.Services.GetRequiredService<IActCallHistoryStore>();
        // call-1 is stored with a history ID and call-2 with none; both go into the queue.
        await store.RememberAsync("call-1", "created", "h-1", new ActHistoryQueueContext { PhoneNumber = "+4930111" }, None);
        await store.RememberAsync("call-2", "no-match", null, new ActHistoryQueueContext { PhoneNumber = "+4930222" }, None);

        var completed = await Admin.SetActHistoryQueueCompletionAsync(new ActHistoryQueueCompletionRequest("call-1", true), None);
        // Marking a key that is not in the queue fails rather than creating an entry.
        var unknown = await Admin.SetActHistoryQueueCompletionAsync(new ActHistoryQueueCompletionRequest("call-9", true), None);
        var listed = Json<ActHistoryQueueSnapshot>((await _pipeline.SendAsync("GET", "/api/history-queue")).Body);
        var cleared = await Admin.ClearActHistoryQueueAsync(None);

        Assert.True(completed.Success, completed.Message);
        Assert.False(unknown.Success);
        // Sorted by key because the listing order is not part of what is checked; only call-1 was
        // marked completed.
        Assert.Equal([("call-1", true), ("call-2", false)], listed.Entries.OrderBy(e => e.HistoryKey).Select(e => (e.HistoryKey, e.Completed)));
        // The clear message starts with the number of entries removed, two here.
        Assert.StartsWith("2 Einträge", cleared.Message);
        Assert.Empty(Json<ActHistoryQueueSnapshot>((await _pipeline.SendAsync("GET", "/api/history-queue")).Body).Entries);
    }

    [Fact]
    public async Task Imports_replace_the_profiles_and_the_active_one_becomes_the_sip_settings()
    {
        // accountId=2 in [Settings] makes Account2 the active one, so the import must copy its
        // username, server and password into the flat SIP settings.
        File.WriteAllText(Path.Combine(_folder, "microsip.ini"), string.Join("\r\n",
            "[Settings]", "accountId=2",
            "[Account1]", "label=Büro", "server=sipgate.de", "username=1001", "password=geheim",
            "[Account2]", "label=Anlage", "server=pbx.example.test", "username=22", "password=zwei"));

        var microSip = await Admin.ImportMicroSipProfilesAsync(None);
        var stored = await Store.GetAsync(None);

        Assert.True(microSip.Result.Success, microSip.Result.Message);
        Assert.Equal(2, stored.MicroSipProfiles.Count);
        Assert.Equal(("22", "pbx.example.test", "zwei"), (stored.SipUsername, stored.SipServer, stored.SipPassword));
        var active = stored.MicroSipProfiles.Single(p => p.ProfileId == stored.ActiveMicroSipProfileId);
        Assert.Equal(("22", "zwei"), (active.SipUsername, active.SipPassword));

        // A snom XML export with one identity (idx 1); importing it replaces the profiles with a
        // single one built from user_name and user_host.
        var snom = await Admin.ImportSnomSettingsAsync("""
            <settings><phone-settings>
              <user_name idx="1" perm="">30</user_name><user_host idx="1" perm="">10.0.0.5</user_host><user_pass idx="1" perm="">x</user_pass>
            </phone-settings></settings>
            """, None);
        // An export without phone settings fails but still returns the stored settings. Username
        // 30 shows that the snom import before it was saved.
        var invalid = await Admin.ImportSnomSettingsAsync("<settings/>", None);

        Assert.True(snom.Result.Success, snom.Result.Message);
        Assert.Contains("Passwörter (1)", snom.Result.Message);
        Assert.Equal(("30", "10.0.0.5"), (snom.Settings.SipUsername, snom.Settings.MicroSipProfiles.Single().SipServer));
        Assert.False(invalid.Result.Success);
        Assert.Equal("30", invalid.Settings.SipUsername);
    }

    [Fact]
    public async Task Contacts_come_from_the_selected_source_and_an_unselected_source_fails()
    {
        await Store.SaveAsync(await Store.GetAsync(None) with { ContactSyncDirectorySource = "portal", ContactSyncQuery = "Berger" }, None);

        var selected = Json<ContactDirectoryEntryResponse[]>((await _pipeline.SendAsync("GET", "/api/selected-contacts")).Body);
        var test = await Admin.TestSelectedDirectoryConnectionAsync(None);
        var list = await Admin.LoadSelectedContactListAsync(None);
        // With source auto and no tenant identifier set, no contact source is selected and loading
        // reports exactly that.
        await Store.SaveAsync(await Store.GetAsync(None) with { ContactSyncDirectorySource = "auto", TenantIdentifier = string.Empty }, None);
        var none = await Admin.LoadSelectedContactsAsync(None);

        Assert.Equal(["Anna Berger", "Berger GmbH"], selected.Select(c => c.Name));
        Assert.True(test.Success, test.Message);
        // With the portal as the source, the connection test passes while loading the contact list
        // is expected to fail.
        Assert.False(list.Success);
        Assert.Equal((false, "Es ist keine Kontaktquelle ausgewählt."), (none.Success, none.Message));
    }

    /// <summary>
    /// The Web defaults read the routes' camelCase JSON case-insensitively; the null-forgiving
    /// operator means a body of null would come back as null.
    /// </summary>
    internal static T Json<T>(string body) => JsonSerializer.Deserialize<T>(body, JsonSerializerOptions.Web)!;
}
