/*
 * Runs the MicroSIP connector worker's rounds by hand against a copy of the MicroSipStandIn
 * program, driven through the connector's own dial and process services. Build registers the app
 * through RoutePipeline.Connector with a SettingsStub, a local contact file and an overlay
 * recorder. It then takes the worker from the hosted services without starting any of them. A test
 * places or receives a call, waits until MicroSIP's call history shows it, runs rounds and checks
 * the portal store, the ACT! history file, the call protocol sessions and the recorded overlays.
 */
using System.Diagnostics;
using System.Xml.Linq;
using LormeVio.Connector.MicroSip.Windows.HostedServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Contracts.Contacts;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The MicroSIP connector worker's round, driven from behind the licence check, with the connector's
/// own registration against a copy of the MicroSIP stand-in and the portal and ACT! SDK stand-ins.
/// </summary>
public sealed class WorkerJobsTests(PortalStandInFixture portal) : IClassFixture<PortalStandInFixture>, IAsyncLifetime
{
    /// <summary>
    /// Short name for the token passed to every call.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-worker-").FullName;
    /// <summary>
    /// Filled by OverlayRecorder, so a test can count the overlays its rounds showed.
    /// </summary>
    private readonly List<IncomingCallOverlayNotification> _overlays = [];
    /// <summary>
    /// Set by Build; Service&lt;T&gt; and DisposeAsync need Build to have run first.
    /// </summary>
    private WebApplication _app = null!;

    /// <summary>
    /// The copied program's file name has .exe only on Windows.
    /// </summary>
    private string StandIn => Path.Combine(_folder, OperatingSystem.IsWindows() ? "MicroSipStandIn.exe" : "MicroSipStandIn");

    private T Service<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    public Task InitializeAsync()
    {
        // The stand-in records each answered call into the connector's recordings folder.
        File.WriteAllText(Path.Combine(_folder, "microsip.ini"), $"[Settings]\r\nautoRecording=1\r\nrecordingPath={Path.Combine(_folder, "recordings")}\r\n");
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The process is stopped before the folder is deleted, because its executable and ini file
        // live there.
        await Service<IMicroSipProcessService>().StopIfRunningAsync(None);
        await _app.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task A_call_reaches_the_portal_act_and_the_call_protocol_once_with_its_recording()
    {
        // ACT! settings from ActJobsTests.SdkSettings for this folder; the history entry lands in
        // Demo.xml here.
        var sdk = ActJobsTests.SdkSettings(_folder);
        var worker = Build(Settings() with
        {
            CreateActHistoryEntries = true, ActSdkAssemblyPath = sdk.ActSdkAssemblyPath, ActPadFilePath = sdk.ActPadFilePath, ActSdkUsername = "anna", ActSdkPassword = "demo",
        });
        // The number is dialled with spaces, and the portal event is expected under the compact
        // form +49405551234.
        await CallAsync("+49 40 5551234");

        // Two rounds over the same ended call must still produce one portal event and one ACT!
        // history entry.
        await worker.RunRoundAsync(None);
        await worker.RunRoundAsync(None);

        var published = Assert.Single(portal.Store.Read(d => d.CallEvents.Where(c => c.PhoneNumber == "+49405551234").ToList()));
        Assert.Equal(("MicroSIP", "Outbound", "PC-1"), (published.Source, published.Direction, published.ClientId));
        // Jonas Weber's history in the ACT! SDK stand-in.
        var history = Assert.Single(XDocument.Load(Path.Combine(_folder, "Demo.xml")).Root!.Element("Histories")!.Elements());
        Assert.Equal("b7d3e5f1-0000-4000-8000-000000000002", history.Element("Contact")!.Attribute("id")!.Value);
        // The history store keys its outcome by "call:" plus the portal event's ExternalCallId.
        Assert.Equal("created", await Service<IActCallHistoryStore>().GetOutcomeAsync("call:" + published.ExternalCallId, None));
        var session = Assert.Single((await Service<CallProtocolWindowService>().GetWorkspaceSnapshotAsync(None)).Sessions, s => s.PhoneNumber == "+49405551234");
        Assert.NotNull(session.EndedAt);
        Assert.True(session.Captured);
        Assert.StartsWith("Portal-Anrufereignis: erfolgreich", session.PortalEventStatus);
        Assert.True(session.HasAudioFile);
    }

    [Fact]
    public async Task With_the_portal_down_the_call_is_queued_and_delivered_when_it_is_back()
    {
        // Nothing listens on port 1.
        var worker = Build(Settings() with { PortalBaseUrl = "http://127.0.0.1:1" });
        await CallAsync("089 5550202");

        await worker.RunRoundAsync(None);
        // Read after the failed round, while the call is waiting in the journal forwarder's queue.
        var queued = Service<ICallJournalPortalForwarder>().PendingCount;
        var settings = Service<IConnectorSettingsStore>();
        await settings.SaveAsync(await settings.GetAsync(None) with { PortalBaseUrl = portal.BaseUrl }, None);
        // The permissions refresh (a hosted service of its own) finds the portal again.
        await Service<IConnectorPermissionsService>().ForceRefreshAsync(None);
        // With the portal reachable again, the next round sends the queued call and empties the
        // queue.
        await worker.RunRoundAsync(None);

        Assert.Equal(1, queued);
        Assert.Equal(0, Service<ICallJournalPortalForwarder>().PendingCount);
        Assert.Single(portal.Store.Read(d => d.CallEvents.Where(c => c.PhoneNumber == "0895550202").ToList()));
        Assert.Equal("Anruflisten-Sync: 1 gesendet, 0 fehlgeschlagen, 0 übersprungen.", Service<IConnectorRuntimeState>().GetSnapshot().LastPortalPublish!.Message);
    }

    [Fact]
    public async Task An_incoming_call_shows_the_overlay_once_with_the_contact_while_it_rings()
    {
        var worker = Build(Settings());
        // Stored locally, so the overlay can name the caller and company for the ringing number.
        await Service<ILocalContactDirectoryStore>().SaveAsync(
            [new ContactDirectoryEntryResponse("Dora Weiss", "+49 30 5550606", "", "", "", "Weiss GmbH", "17", "", false)], None);
        // A call arrives at the stand-in (a later start hands its command to the running one).
        using (Process.Start(new ProcessStartInfo(StandIn, "/incoming:+49305550606") { UseShellExecute = false }))
        {
            // Only the process handle is disposed once the history shows the call; nothing hangs
            // the call up.
            await CallHistoryShowsAsync(calls => calls.Count == 1);
        }

        // Two rounds while the call rings must show the overlay only once.
        await worker.RunRoundAsync(None);
        await worker.RunRoundAsync(None);

        var overlay = Assert.Single(_overlays);
        Assert.Equal(("+49305550606", "Dora Weiss", "Weiss GmbH"), (overlay.PhoneNumber, overlay.CallerName, overlay.CompanyName));
        var session = Assert.Single((await Service<CallProtocolWindowService>().GetWorkspaceSnapshotAsync(None)).Sessions, s => s.PhoneNumber == "+49305550606");
        Assert.Equal(("Inbound", null), (session.Direction, session.EndedAt));
    }

    /// <summary>Settings pointing at the portal stand-in and the MicroSIP stand-in.</summary>
    private ConnectorSettings Settings() => portal.Settings() with
    {
        MicroSipExecutablePath = StandIn, SipDomain = string.Empty, CallRecordingDirectory = Path.Combine(_folder, "recordings"),
    };

    /// <summary>The connector's registration on the given settings, its worker taken from the hosted services, which are not started.</summary>
    private MicroSipConnectorWorker Build(ConnectorSettings settings)
    {
        // The replacements run after the program's registrations, so the stub, the contact store
        // and the recorder are what services resolve.
        _app = RoutePipeline.Connector(_folder, services =>
        {
            services.AddSingleton<IConnectorSettingsStore>(new SettingsStub(settings));
            services.AddSingleton<ILocalContactDirectoryStore>(
                new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, Path.Combine(_folder, "local-contacts.json")));
            // The overlay is a window on Windows only; here the test sees what it would show.
            services.AddSingleton<IIncomingCallNotificationPresenter>(new OverlayRecorder(_overlays));
        });
        // Taken from the hosted services, so it is the instance the app would run, though the app
        // is never started.
        return _app.Services.GetServices<IHostedService>().OfType<MicroSipConnectorWorker>().Single();
    }

    /// <summary>A call dialled through the connector to the stand-in and hung up.</summary>
    private async Task CallAsync(string number)
    {
        var dialled = await Service<IDesktopCallClientService>().DialAsync(new DialCommand { PhoneNumber = number }, None);
        Assert.True(dialled.Success, dialled.Message);
        // Waits for the call to appear, hangs up, then waits until every history entry has an end
        // time, so the rounds see a finished call.
        await CallHistoryShowsAsync(calls => calls.Count == 1);
        await Service<IMicroSipCallControlService>().HangUpAsync(None);
        await CallHistoryShowsAsync(calls => calls.All(c => c.EndedAt is not null));
    }

    /// <summary>
    /// Polls MicroSIP's call history through the shared EventuallyAsync helper until done holds.
    /// </summary>
    private Task CallHistoryShowsAsync(Func<IReadOnlyCollection<MicroSipCallHistoryEntry>, bool> done) =>
        MicroSipJobsTests.EventuallyAsync(async () => done((await Service<IMicroSipProcessService>().GetCallHistoryAsync(None)).Items));

    private sealed class OverlayRecorder(List<IncomingCallOverlayNotification> shown) : IIncomingCallNotificationPresenter
    {
        public Task ShowIncomingCallAsync(IncomingCallOverlayNotification notification, CancellationToken cancellationToken)
        {
            // Records the notification instead of showing a window.
            shown.Add(notification);
            return Task.CompletedTask;
        }
    }
}
