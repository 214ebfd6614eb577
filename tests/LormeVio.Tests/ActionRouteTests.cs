/*
 * Sends HTTP requests through the program's route handlers and checks what each route changes:
 * saved settings, workspace sessions, files in the test folder, and the JSON and status codes it
 * answers with. For each test, RoutePipeline.Connector builds the app on a fresh temporary folder.
 * InitializeAsync then saves settings that point the portal, the ACT! web API, MicroSIP and the
 * capture folders at the shared fixtures and at that folder. DisposeAsync stops any MicroSIP
 * process before deleting the folder. Response bodies are read with Json from
 * AdministrationJobsTests.
 */
using System.Net;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.HostedServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using static LormeVio.Tests.AdministrationJobsTests;

namespace LormeVio.Tests;

/// <summary>
/// The action routes through the program's own registration and router (without the licence gate),
/// against the portal, Mistral, ACT! web API and MicroSIP stand-ins: the jobs the routes add to the
/// classes' own tests.
/// </summary>
public sealed class ActionRouteTests(PortalStandInFixture portal, ActWebApiStandInFixture actWeb)
    : IClassFixture<PortalStandInFixture>, IClassFixture<ActWebApiStandInFixture>, IAsyncLifetime
{
    /// <summary>
    /// Name of the meeting recording folder that the meeting tests create under the meetings
    /// directory.
    /// </summary>
    private const string Session = "20261213_141502";
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// A new folder for each test instance, which holds the program's data, microsip.ini, meetings
    /// and screen captures. It is deleted in DisposeAsync.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-routes-").FullName;
    private WebApplication _app = null!;
    private RoutePipeline _pipeline = null!;

    public async Task InitializeAsync()
    {
        // AI settings cached from this test's portal stand-in, not another's.
        _app = RoutePipeline.Connector(_folder, services => services.AddSingleton<IPortalAiSettingsCacheService>(sp => new PortalAiSettingsCacheService(
            sp.GetRequiredService<IPortalEventPublisher>(), NullLogger<PortalAiSettingsCacheService>.Instance, Path.Combine(_folder, "ai.json"), () => DateTimeOffset.UtcNow)));
        // The pipeline sends requests straight to the app's routes; tests read the status and body
        // from its result.
        _pipeline = new RoutePipeline(_app);
        var web = actWeb.Settings();
        // All paths point inside _folder, so every file a route writes stays in this test's
        // folder. The MicroSIP file name follows the operating system, adding .exe only on
        // Windows.
        await _app.Services.GetRequiredService<IConnectorSettingsStore>().SaveAsync(portal.Settings() with
        {
            MicroSipExecutablePath = Path.Combine(_folder, OperatingSystem.IsWindows() ? "MicroSipStandIn.exe" : "MicroSipStandIn"),
            MeetingRecordingDirectory = Path.Combine(_folder, "meetings"),
            ScreenCaptureDirectory = Path.Combine(_folder, "screen"),
            ActWebApiBaseUrl = web.ActWebApiBaseUrl, ActWebApiDatabase = web.ActWebApiDatabase,
            ActWebApiUsername = web.ActWebApiUsername, ActWebApiPassword = web.ActWebApiPassword,
        }, None);
    }

    public async Task DisposeAsync()
    {
        // A route may have started MicroSIP. Stopping it first means no process still uses files
        // in _folder when the folder is deleted.
        await _app.Services.GetRequiredService<IMicroSipProcessService>().StopIfRunningAsync(None);
        await _app.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Simulated_call_protocol_session_keeps_its_texts_and_an_offer_is_made_from_them()
    {
        var workspace = _app.Services.GetRequiredService<CallProtocolWindowService>();
        // The workspace may already hold sessions, so the new one is found as the only id missing
        // from this set.
        var before = (await workspace.GetWorkspaceSnapshotAsync(None)).Sessions.Select(s => s.SessionId).ToHashSet();

        await _pipeline.SendAsync("POST", "/api/call-protocol/actions/simulate-session");
        var session = Assert.Single((await workspace.GetWorkspaceSnapshotAsync(None)).Sessions, s => !before.Contains(s.SessionId));
        var saved = await _pipeline.SendAsync("POST", "/api/call-protocol/actions/update-text",
            new CallProtocolUpdateTextRequest(session.SessionId, "Kunde wünscht ein Angebot für zwanzig Lizenzen", "Transkript", "Protokoll"));
        var offer = await _pipeline.SendAsync("POST", "/api/actions/generate-offer", new OfferGenerationRequest { SessionId = session.SessionId });

        Assert.Equal("Testanruf (simuliert)", session.DisplayName);
        Assert.True(Json<ConnectorActionResult>(saved.Body).Success, saved.Body);
        // The snapshot is read again, so the assert sees the saved texts rather than the session
        // copy taken before the update.
        var texts = (await workspace.GetWorkspaceSnapshotAsync(None)).Sessions.Single(s => s.SessionId == session.SessionId);
        Assert.Equal(("Kunde wünscht ein Angebot für zwanzig Lizenzen", "Transkript"), (texts.SummaryText, texts.TranscriptText));
        // The Mistral stand-in answers with the prompt: the session's summary, no preset file.
        using var answer = JsonDocument.Parse(offer.Body);
        Assert.True(answer.RootElement.GetProperty("success").GetBoolean(), offer.Body);
        // The summary shows up in the offer after the prompt's summary label, which proves the
        // offer was built from the saved session text.
        Assert.Contains("Gespraechszusammenfassung Kunde wünscht ein Angebot für zwanzig Lizenzen", answer.RootElement.GetProperty("offer").GetString());
    }

    [Fact]
    public async Task Open_in_browser_refuses_a_non_http_url()
    {
        // A file URL has to be refused, so only http addresses are opened.
        var result = Json<ConnectorActionResult>((await _pipeline.SendAsync("POST", "/api/actions/open-in-browser", new OpenInBrowserRequest { Url = "file:///etc/passwd" })).Body);

        Assert.False(result.Success);
        Assert.StartsWith("URL konnte nicht geöffnet werden", result.Message);
    }

    [Fact]
    public async Task Act_plugin_install_takes_the_bundle_beside_the_program_and_then_looks_for_act()
    {
        var result = Json<ConnectorActionResult>((await _pipeline.SendAsync("POST", "/api/actions/install-act-plugin")).Body);

        // No ACT! is installed here.
        Assert.Equal((false, "Es wurden keine ACT!-Installationen gefunden. Bitte ACT! for Web oder ACT! for Windows prüfen."), (result.Success, result.Message));
        // The metadata still names the bundle folder beside the program even though the install
        // failed. The bundle is therefore located before the route looks for ACT!.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "ActPluginBundle"), result.Metadata!["bundleDirectory"]);
    }

    [Fact]
    public async Task Meeting_files_outside_the_meeting_folder_are_refused()
    {
        // The session folder is created, so only the paths themselves can make the requests below
        // fail.
        Directory.CreateDirectory(Path.Combine(_folder, "meetings", Session));
        File.WriteAllText(Path.Combine(_folder, "outside.wav"), "not a meeting");
        // This sibling folder's name starts with the meeting folder's name, so a plain string
        // prefix check would treat its files as inside.
        Directory.CreateDirectory(Path.Combine(_folder, "meetings-old"));
        File.WriteAllText(Path.Combine(_folder, "meetings-old", "beside.wav"), "beside the meeting folder");

        // From meetings/<Session>, two parent steps lead to _folder, where outside.wav is.
        var byDirAndFile = await _pipeline.SendAsync("POST", "/api/actions/meeting-transcribe",
            new MeetingTranscribeRequest { ConsentConfirmed = true, Dir = Session, File = "../../outside.wav" });
        // FilePath is resolved against the meeting folder, so one parent step leaves it.
        var byPath = await _pipeline.SendAsync("POST", "/api/actions/meeting-transcribe",
            new MeetingTranscribeRequest { ConsentConfirmed = true, FilePath = "../outside.wav" });
        var audio = await _pipeline.SendAsync("GET", $"/api/meeting/audio?dir={Session}&file=../../outside.wav");
        var besideAudio = await _pipeline.SendAsync("GET", $"/api/meeting/audio?dir={Session}&file=../../meetings-old/beside.wav");
        // Listing a folder outside the meeting folder answers NotFound, while the audio route
        // answers Forbidden.
        var besideFiles = await _pipeline.SendAsync("GET", "/api/meeting/recordings/files?dir=../meetings-old");

        Assert.Equal("Ungültiger Pfad.", Json<ConnectorActionResult>(byDirAndFile.Body).Message);
        Assert.Equal("Ungültiger Pfad.", Json<ConnectorActionResult>(byPath.Body).Message);
        Assert.Equal(HttpStatusCode.Forbidden, audio.Status);
        Assert.Equal((HttpStatusCode.Forbidden, HttpStatusCode.NotFound), (besideAudio.Status, besideFiles.Status));
    }

    [Fact]
    public async Task Screen_analysis_of_a_capture_is_kept_with_it_and_a_missing_capture_is_not_found()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "screen", "screenshots"));
        // The file sits in the screenshots subfolder, which the kind=screenshot query points at.
        File.WriteAllBytes(Path.Combine(_folder, "screen", "screenshots", "shot.png"), [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

        var analysed = await _pipeline.SendAsync("POST", "/api/actions/screen-analyze?kind=screenshot&file=shot.png");
        // The missing file has to lead to NotFound rather than a failed analysis.
        var missing = await _pipeline.SendAsync("POST", "/api/actions/screen-analyze?kind=screenshot&file=none.png");
        var captures = await _pipeline.SendAsync("GET", "/api/screen/captures");

        using var answer = JsonDocument.Parse(analysed.Body);
        using var listed = JsonDocument.Parse(captures.Body);
        Assert.True(answer.RootElement.GetProperty("success").GetBoolean(), analysed.Body);
        var analysis = answer.RootElement.GetProperty("analysis").GetString();
        // The echoed prompt carries an image marker with the MIME type, which shows the capture
        // itself was sent along.
        Assert.Contains("[Bild image/png", analysis);
        // The capture list returns the same analysis text, so the result is stored with the
        // capture.
        Assert.Equal(analysis, listed.RootElement.GetProperty("captures")[0].GetProperty("analysisText").GetString());
        Assert.Equal(HttpStatusCode.NotFound, missing.Status);
    }

    [Fact]
    public async Task Recording_switched_on_is_saved_and_written_into_microsip()
    {
        var result = await _pipeline.SendAsync("POST", "/api/actions/change-recording-state", new RecordingStateChangeRequest { Enabled = true });

        Assert.True(Json<ConnectorActionResult>(result.Body).Success, result.Body);
        // The setting is read back from the store, which proves it was saved and not only applied.
        Assert.True((await _app.Services.GetRequiredService<IConnectorSettingsStore>().GetAsync(None)).EnableCallRecording);
        // microsip.ini is read from _folder, the folder that holds the configured MicroSIP
        // executable.
        Assert.Contains("autoRecording=1", File.ReadAllText(Path.Combine(_folder, "microsip.ini")));
    }

    [Fact]
    public async Task Mistral_connection_test_reaches_the_ai_service_the_portal_names()
    {
        // Succeeds only when the AI settings cached from this test's portal point at a reachable
        // service.
        var result = Json<ConnectorActionResult>((await _pipeline.SendAsync("POST", "/api/actions/test-mistral")).Body);

        Assert.True(result.Success, result.Message);
    }

    [Fact]
    public async Task Act_history_types_come_from_the_act_sdk()
    {
        var store = _app.Services.GetRequiredService<IConnectorSettingsStore>();
        // Copies the SDK database into _folder and returns paths to it.
        var sdk = ActJobsTests.SdkSettings(_folder);
        // Only the SDK fields are replaced. The portal and web API settings saved in
        // InitializeAsync stay in place.
        await store.SaveAsync(await store.GetAsync(None) with
        {
            ActSdkAssemblyPath = sdk.ActSdkAssemblyPath, ActPadFilePath = sdk.ActPadFilePath, ActSdkUsername = "anna", ActSdkPassword = "demo",
        }, None);

        var result = Json<ActHistoryTypeFetchResult>((await _pipeline.SendAsync("POST", "/api/actions/load-act-history-types")).Body);

        Assert.True(result.Success, result.Message);
        // The history type names come back in the order the SDK database lists them.
        Assert.Equal(["Anruf versucht", "Anruf erfolgt", "Besprechung"], result.HistoryTypes.Select(t => t.Name));
    }

    [Fact]
    public async Task Act_web_contact_list_comes_from_the_act_web_api()
    {
        // Uses the web API settings saved in InitializeAsync, which point at the shared web API
        // fixture.
        var result = Json<ActDirectoryListFetchResult>((await _pipeline.SendAsync("POST", "/api/actions/load-act-web-contact-list")).Body);

        Assert.True(result.Success, result.Message);
        Assert.Contains(result.Items, item => item.Name == "Clara Hahn");
    }
}
