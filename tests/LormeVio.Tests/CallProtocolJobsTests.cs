using System.Xml.Linq;
using LormeVio.Connector.MicroSip.Windows.HostedServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Contracts.Contacts;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The call protocol without its window, as the program registers it, against the portal and
/// Mistral stand-ins: sessions from dial, call events and recording, the workspace actions, the
/// transcription and the portal single sign-on link.
/// </summary>
public sealed class CallProtocolJobsTests(PortalStandInFixture portal) : IClassFixture<PortalStandInFixture>, IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-protocol-").FullName;
    /// <summary>
    /// Every app that Build creates goes here so that Dispose can shut it down.
    /// </summary>
    private readonly List<WebApplication> _apps = [];

    public void Dispose()
    {
        // Dispose is synchronous, so each async disposal is waited on in turn before the folder is
        // removed.
        _apps.ForEach(app => app.DisposeAsync().AsTask().Wait());
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Dial_call_events_and_recording_make_one_session_with_its_times_and_recording()
    {
        var service = Build(portal.Settings());
        // The dial time is the base for every time below. The answer comes 8 s later and the end
        // 98 s later, which gives the 90-second duration asserted afterwards.
        var dialedAt = DateTimeOffset.Now.AddMinutes(-2);
        var recording = Recording("20261213_141502_out_+49305550101.mp3");

        // The dial uses the national form "030 5550101" while the events use +49305550101. The
        // single session found below shows that the two forms are matched to each other.
        await service.TrackDialAsync(Dial("030 5550101", "Anna Berger", "4711", dialedAt), None);
        await service.TrackCallEventAsync(Event("call-answer", "+49305550101", "call-101", dialedAt.AddSeconds(8)), None);
        await service.TrackCallEventAsync(Event("call-end", "+49305550101", "call-101", dialedAt.AddSeconds(98)), None);
        // The recording carries the answer and end times, a duration of 90 and granted consent.
        // The other positional fields are left null or false.
        await service.TrackRecordingAsync(new CallProtocolRecordingUpdate("+49305550101", dialedAt.AddSeconds(8), dialedAt.AddSeconds(98), 90,
            recording, "rec-101", "call-101", null, null, null, RecordingConsentDecisions.Granted, null, false, null, null), None);

        var session = Assert.Single((await service.GetWorkspaceSnapshotAsync(None)).Sessions, s => s.DisplayName == "Anna Berger");
        // StartedAt and AnsweredAt both take the answer time (+8 s). EndedAt is +98 s, and the
        // duration is the recording's 90 s.
        Assert.Equal((dialedAt, dialedAt.AddSeconds(8), dialedAt.AddSeconds(8), dialedAt.AddSeconds(98), 90),
            (session.RequestedAt, session.StartedAt, session.AnsweredAt, session.EndedAt, session.DurationSeconds));
        Assert.Equal(("Outbound", true, true), (session.Direction, session.HasAudioFile, session.ConsentGranted));
        // The history file keeps it for the next start.
        var reloaded = await Build(portal.Settings()).GetWorkspaceSnapshotAsync(None);
        Assert.Equal(session.EndedAt, Assert.Single(reloaded.Sessions, s => s.SessionId == session.SessionId).EndedAt);
    }

    [Fact]
    public async Task History_from_the_workspace_reaches_the_portal_and_act_and_needs_a_target()
    {
        var settings = ActJobsTests.SdkSettings(_folder) with { PortalBaseUrl = portal.BaseUrl, ApiKey = "key-1", TenantIdentifier = "T1" };
        var service = Build(settings);
        // Anna Müller's number in the ACT! SDK stand-in.
        var sessionId = await DialAsync(service, "+49 30 9876543", "Anna Müller");

        // Neither SendToPortal nor SendToAct is set, so the request is refused with a message
        // before anything is sent.
        var noTarget = await service.CreateHistoryFromWorkspaceAsync(new CallProtocolHistoryRequest { SessionId = sessionId }, None);
        var sent = await service.CreateHistoryFromWorkspaceAsync(new CallProtocolHistoryRequest
        {
            SessionId = sessionId, SendToPortal = true, SendToAct = true, Subject = "Rückruf wegen Angebot", ActDescription = "Angebot bis Freitag",
        }, None);

        Assert.Equal((false, "Bitte mindestens ein Ziel auswählen."), (noTarget.Success, noTarget.Message));
        Assert.True(sent.Success, sent.Message);
        // The activity is found by its subject, and exactly one must exist in the portal store.
        var activity = Assert.Single(portal.Store.Read(d => d.Activities.Where(a => a.Subject == "Rückruf wegen Angebot").ToList()));
        // The description carries the number as it was dialed, spaces included.
        Assert.Contains("Rufnummer: +49 30 9876543", activity.Description);
        var history = Assert.Single(XDocument.Load(Path.Combine(_folder, "Demo.xml")).Root!.Element("Histories")!.Elements());
        Assert.Equal(("Rückruf wegen Angebot", "Angebot bis Freitag"), (history.Attribute("regarding")!.Value, history.Element("Details")!.Value));
        // A successful send marks the session as captured.
        Assert.True(Assert.Single((await service.GetWorkspaceSnapshotAsync(None)).Sessions, s => s.SessionId == sessionId).Captured);
        // The history file keeps the mark for the next start.
        Assert.True(Assert.Single((await Build(settings).GetWorkspaceSnapshotAsync(None)).Sessions, s => s.SessionId == sessionId).Captured);
    }

    [Fact]
    public async Task Follow_up_is_created_in_act_once_and_needs_an_act_contact()
    {
        // The follow-up goes through the PowerShell bridge, as the success message shows. The
        // returned handle stays alive until the end of the test.
        using var path = ActJobsTests.PowerShellOnPath();
        var service = Build(ActJobsTests.SdkSettings(_folder));
        // Anna Müller's mobile in the ACT! SDK stand-in, and a number no contact has.
        var sessionId = await DialAsync(service, "+49 171 2345678", "Anna Müller");
        // No contact has this number, so the follow-up below has no target.
        var unknownId = await DialAsync(service, "+49 89 0000000", "Unbekannt");

        var created = await service.CreateFollowUpFromWorkspaceAsync(new CallProtocolFollowUpRequest(sessionId, "Angebot nachfassen"), None);
        // The identical second request is recognised as a duplicate. It succeeds with a different
        // message and writes nothing new.
        var again = await service.CreateFollowUpFromWorkspaceAsync(new CallProtocolFollowUpRequest(sessionId, "Angebot nachfassen"), None);
        // The request carries only the session id and fails with a message that names the dialed
        // number.
        var noContact = await service.CreateFollowUpFromWorkspaceAsync(new CallProtocolFollowUpRequest(unknownId), None);

        Assert.Equal((true, "ACT!-Tätigkeit wurde über die PowerShell-Bridge angelegt."), (created.Success, created.Message));
        Assert.Equal((true, "Die ACT!-Wiedervorlage besteht bereits und wurde nicht erneut angelegt."), (again.Success, again.Message));
        Assert.Equal((false, "Keine passenden ACT!-Kontakte für +49 89 0000000 gefunden."), (noContact.Success, noContact.Message));
        // A single activity in Demo.xml proves that the repeated request created nothing.
        var activity = Assert.Single(XDocument.Load(Path.Combine(_folder, "Demo.xml")).Root!.Element("Activities")!.Elements());
        Assert.Equal("Angebot nachfassen", activity.Attribute("regarding")!.Value);
    }

    [Fact]
    public async Task Transcription_of_the_recording_runs_through_mistral_once_consent_is_given()
    {
        // Recordings are placed in the test folder, and the terms are accepted so that only
        // consent stands in the way.
        var service = Build(portal.Settings() with { TermsAccepted = true, CallRecordingDirectory = _folder });
        var startedAt = DateTimeOffset.Now.AddMinutes(-1);
        // The name follows the pattern yyyyMMdd_HHmmss, then direction and number, for example
        // 20261213_141502_in_+49305550303.mp3.
        var file = $"{startedAt:yyyyMMdd_HHmmss}_in_+49305550303.mp3";
        // Consent is null here, so the first transcription attempt is refused.
        await service.TrackRecordingAsync(new CallProtocolRecordingUpdate("+49305550303", startedAt, startedAt.AddSeconds(30), 30,
            Recording(file), "rec-303", "call-303", null, null, null, null, null, false, null, null), None);
        var sessionId = (await service.GetWorkspaceSnapshotAsync(None)).Sessions.Single(s => s.PhoneNumber == "+49305550303").SessionId;
        var request = new CallProtocolTranscriptionRequest(sessionId);

        var withoutConsent = await service.StartTranscriptionFromWorkspaceAsync(request, None);
        await service.GrantSessionConsentAsync(new CallProtocolQuickActionRequest(sessionId, null), None);
        var started = await service.StartTranscriptionFromWorkspaceAsync(request, None);
        // Transcription runs in the background, so the snapshot is polled until the status leaves
        // "running".
        var session = await WaitForAsync(service, sessionId, s => s.TranscriptionStatus != "running");
        // A second call of the number: the recording, linked to the first, is not linked to it too.
        await service.TrackCallEventAsync(Event("call-start", "+49305550303", "call-304", startedAt.AddSeconds(40)), None);
        var second = (await service.GetWorkspaceSnapshotAsync(None)).Sessions.Single(s => s.PhoneNumber == "+49305550303" && s.SessionId != sessionId);
        var secondStarted = await service.StartTranscriptionFromWorkspaceAsync(new CallProtocolTranscriptionRequest(second.SessionId), None);

        Assert.Equal("failed", withoutConsent.Status);
        Assert.StartsWith("Für diesen Anruf wurde noch keine Zustimmung", withoutConsent.Message);
        Assert.Equal("running", started.Status);
        Assert.Equal("completed", session.TranscriptionStatus);
        // The transcript opens with the recording's file name and format.
        Assert.StartsWith($"Aufnahme {file}: MP3", session.TranscriptText);
        Assert.False(string.IsNullOrWhiteSpace(session.SummaryText));
        // The recording stays with the first session, so the second session has no audio file.
        Assert.Equal(("failed", "Für diesen Eintrag liegt keine Audio-Datei vor."), (secondStarted.Status, secondStarted.Message));
    }

    [Fact]
    public async Task A_call_with_an_unknown_number_is_researched_with_its_region_and_the_local_contact()
    {
        // The local contact is saved before Build, which registers a store on this same file.
        // Portal contact id "17" is what the lookup URL uses below.
        await new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, Path.Combine(_folder, "local-contacts.json"))
            .SaveAsync([new ContactDirectoryEntryResponse("Dora Weiss", "+49 30 5550505", "", "", "", "Weiss GmbH", "17", "", false)], None);
        // With auto-run on, a call start from the number triggers the research without a workspace
        // action.
        var service = Build(portal.Settings() with { UnknownNumberResearchAutoRun = true });

        await service.TrackCallEventAsync(Event("call-start", "+49 30 5550505", "call-505", DateTimeOffset.Now), None);
        var sessionId = (await service.GetWorkspaceSnapshotAsync(None)).Sessions.Single(s => s.PhoneNumber == "+49 30 5550505").SessionId;
        // Research runs in the background, so the snapshot is polled until a result appears.
        var research = (await WaitForAsync(service, sessionId, s => s.UnknownNumberResearch is not null)).UnknownNumberResearch!;

        // Country, area code and region are derived from the +49 30 prefix.
        Assert.Equal(("DE", "30", "Berlin"), (research.CountryIso, research.AreaCode, research.RegionName));
        var lookup = Assert.Single(research.InternalLookups!);
        // The lookup URL combines the portal base URL, contact id 17 and tenant T1.
        Assert.Equal(("Dora Weiss", $"{portal.BaseUrl}/contacts/17?tenant=T1"), (lookup.ResolvedName, lookup.Url));
    }

    [Fact]
    public async Task An_unknown_session_is_refused_by_every_workspace_action()
    {
        // With the terms accepted, all three actions below are refused only because the session id
        // is unknown.
        var service = Build(portal.Settings() with { TermsAccepted = true });

        var captured = await service.SetSessionCapturedAsync("unbekannt", true, None);
        var opened = await service.OpenRecordFromWorkspaceAsync(new CallProtocolOpenRecordRequest("unbekannt", "portal-contact"), None);
        var transcription = await service.StartTranscriptionFromWorkspaceAsync(new CallProtocolTranscriptionRequest("unbekannt"), None);

        // Two actions report success and message, while transcription reports a status and a
        // message, so they are checked separately.
        Assert.All([captured, opened], result => Assert.Equal((false, "Der Eintrag im Anrufprotokoll wurde nicht gefunden."), (result.Success, result.Message)));
        Assert.Equal(("failed", "Der Eintrag im Anrufprotokoll wurde nicht gefunden."), (transcription.Status, transcription.Message));
    }

    [Fact]
    public async Task Portal_sso_link_is_made_by_the_portal_for_the_contact_with_the_connectors_key()
    {
        var service = Build(portal.Settings());
        // The contact id 4711 ends up in the redirect of the SSO link.
        var sessionId = await DialAsync(service, "030 5550404", "Clara Vogt", contactId: "4711");
        var withWrongKey = Build(portal.Settings("wrong-key"));

        var opened = await service.OpenRecordFromWorkspaceAsync(new CallProtocolOpenRecordRequest(sessionId, "portal-sso-contact"), None);
        var refused = await withWrongKey.OpenRecordFromWorkspaceAsync(new CallProtocolOpenRecordRequest(sessionId, "portal-sso-contact"), None);

        // Off Windows no browser opens, so the action fails with the link the portal made.
        Assert.False(opened.Success);
        // The link carries a one-time code issued by the portal.
        Assert.Contains($"{portal.BaseUrl}/auth/sso?code=", opened.Message);
        // The redirect is the contact's portal URL, escaped as a query value.
        Assert.Contains("redirect=" + Uri.EscapeDataString($"{portal.BaseUrl}/contacts/4711?tenant=T1"), opened.Message);
        // The portal answers 401, and the message quotes both the status and the portal's reason.
        Assert.Equal("Das Portal hat keinen SSO-Link geliefert (HTTP 401): Der API-Key fehlt oder ist ungültig.", refused.Message);
    }

    /// <summary>The call protocol as AddConnectorServices registers it, on the settings given.</summary>
    private CallProtocolWindowService Build(ConnectorSettings settings)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // The settings file path is pinned into the test folder even though the stub store below
        // supplies the settings.
        builder.Configuration["ConnectorSite:SettingsFilePath"] = Path.Combine(_folder, "connector-settings.json");
        builder.Services.AddConnectorServices(builder.Configuration);
        // Registered after AddConnectorServices, so these singletons win when the services are
        // resolved.
        builder.Services.AddSingleton<IConnectorSettingsStore>(new SettingsStub(settings));
        builder.Services.AddSingleton<ILocalContactDirectoryStore>(
            new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, Path.Combine(_folder, "local-contacts.json")));
        var app = builder.Build();
        // Tracked so that Dispose shuts the app down.
        _apps.Add(app);
        return app.Services.GetRequiredService<CallProtocolWindowService>();
    }

    /// <summary>
    /// Dials now and returns the id of the session found by the exact number string. The number
    /// must be unique in the snapshot, or Single throws.
    /// </summary>
    private static async Task<string> DialAsync(CallProtocolWindowService service, string number, string name, string contactId = "")
    {
        await service.TrackDialAsync(Dial(number, name, contactId, DateTimeOffset.Now), None);
        return (await service.GetWorkspaceSnapshotAsync(None)).Sessions.Single(s => s.PhoneNumber == number).SessionId;
    }

    /// <summary>
    /// Only the number, name, contact id and time vary between tests. The other positional values
    /// stay fixed.
    /// </summary>
    private static CallProtocolDialRequest Dial(string number, string name, string contactId, DateTimeOffset at) =>
        new(number, "Outbound", "MicroSIP", "portal", name, "contact", contactId, "Telefon", "PC-1", true, false, false, true, false, at);

    /// <summary>
    /// Wraps a softphone event with a fixed outbound direction.
    /// </summary>
    private static CallProtocolEventUpdate Event(string type, string number, string callId, DateTimeOffset at) =>
        new(new MicroSipClientEvent { EventType = type, Direction = "Outbound", PhoneNumber = number, CallId = callId, OccurredAt = at },
            null, null, null, true, false, false, true, false);

    private string Recording(string fileName)
    {
        var path = Path.Combine(_folder, fileName);
        // Writes 256 bytes so that the recording file exists and is not empty.
        File.WriteAllBytes(path, new byte[256]);
        return path;
    }

    private static async Task<CallProtocolSessionSnapshot> WaitForAsync(
        CallProtocolWindowService service, string sessionId, Func<CallProtocolSessionSnapshot, bool> condition)
    {
        // Up to 101 reads with 100 ms between them, roughly ten seconds. After the last read the
        // snapshot is returned anyway, so a failing assertion shows the state instead of hanging.
        for (var attempt = 0; ; attempt++)
        {
            // Single throws if the session has disappeared from the snapshot.
            var session = (await service.GetWorkspaceSnapshotAsync(None)).Sessions.Single(s => s.SessionId == sessionId);
            if (condition(session) || attempt == 100)
            {
                return session;
            }

            await Task.Delay(100);
        }
    }
}
