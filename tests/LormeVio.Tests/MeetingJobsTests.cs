/*
 * Builds the connector's service container once per test, with the settings store aimed at
 * PortalStandInFixture and at a meetings folder under a temporary directory, then drives
 * MeetingRecorderService and IMeetingPortalDispatcher. Each test writes one-second silent WAV
 * files into a session subfolder and calls the recorder or the dispatcher. It then checks the
 * German result messages, the files written beside the audio, and what the portal store holds.
 * Services() registers its own settings store and AI settings cache after AddConnectorServices, so
 * those are the ones that resolving a single service returns. The built app is kept in _app so
 * Dispose can shut it down before the folder is deleted.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NAudio.Wave;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The meeting recorder's session files, transcription and speaker text, and the meeting dispatch,
/// through the connector's own registration against the portal and Mistral stand-ins.
/// </summary>
public sealed class MeetingJobsTests(PortalStandInFixture portal) : IClassFixture<PortalStandInFixture>, IDisposable
{
    /// <summary>
    /// Name of the session subfolder under the meetings folder; the recorder reports it back as
    /// DirectoryName, so the tests compare against it directly.
    /// </summary>
    private const string Session = "20261213_141502";
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own folder, and
    /// Dispose deletes it together with everything written under it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-meeting-").FullName;
    private WebApplication? _app;

    public void Dispose()
    {
        // _app is still null when a test returns before calling Services(), as the recording test
        // does on Windows. The app is disposed first, and only then is the folder deleted.
        _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Session_folder_with_a_wav_and_saved_info_is_listed_and_read_back()
    {
        var recorder = Services().GetRequiredService<MeetingRecorderService>();
        // One WAV file in the session folder is enough for the session to be listed with an
        // AudioFiles count of 1.
        WriteWav(Path.Combine(_folder, "meetings", Session, "system.wav"));

        var saved = recorder.SaveSessionInfo(Session, new MeetingSessionInfo { Subject = "Kickoff", CustomerName = "Muster GmbH", Participants = ["Anna", "Ben"] });
        // A session name containing ".." gets the not-found message instead of a saved result.
        var escaped = recorder.SaveSessionInfo("../elsewhere", new MeetingSessionInfo());

        Assert.True(saved.Success, saved.Message);
        Assert.Equal("Meeting-Sitzung nicht gefunden.", escaped.Message);
        // Only the one session folder exists, so exactly one entry comes back, carrying the
        // subject from the saved info.
        var session = Assert.Single(recorder.GetRecordingSessions());
        Assert.Equal((Session, 1, "Kickoff"), (session.DirectoryName, session.AudioFiles, session.Subject));
        var info = recorder.GetSessionInfo(Session);
        Assert.Equal("Muster GmbH", info.CustomerName);
        Assert.Equal(["Anna", "Ben"], info.Participants);
    }

    [Fact]
    public async Task Transcribing_a_file_goes_through_mistral_and_keeps_the_transcript()
    {
        var recorder = Services().GetRequiredService<MeetingRecorderService>();
        var wav = Path.Combine(_folder, "meetings", Session, "mikrofon.wav");
        WriteWav(wav);

        // The missing path below gets a not-found message instead of a transcript.
        var result = await recorder.TranscribeFileAsync(wav, CancellationToken.None);
        var missing = await recorder.TranscribeFileAsync(Path.Combine(_folder, "meetings", "none.wav"), CancellationToken.None);

        Assert.True(result.Success, result.Message);
        // The transcript returned here describes the audio format: 8000 Hz, one channel and 1.0
        // seconds, which is exactly what WriteWav produces.
        Assert.Contains("WAV, 8000 Hz, 1 Kanal/Kanäle, 1.0 Sekunden", result.TranscriptText);
        // The transcript is also saved as a .txt file beside the WAV, with the same base name.
        Assert.Equal(result.TranscriptText, File.ReadAllText(Path.ChangeExtension(wav, ".txt")));
        // The recorder keeps an in-memory Transcript list that holds one entry for this file,
        // named by its file name only and without the folder.
        Assert.Equal(new MeetingTranscriptEntry("mikrofon.wav", result.TranscriptText), Assert.Single(recorder.Transcript));
        Assert.Equal("Die Audio-Datei wurde nicht gefunden.", missing.Message);
    }

    [Fact]
    public async Task Speaker_structuring_writes_the_speaker_text_of_the_current_session()
    {
        var recorder = Services().GetRequiredService<MeetingRecorderService>();
        // This call must come before any .txt exists, so that it fails with the no-transcript
        // message.
        var before = await recorder.StructureSpeakersAsync(CancellationToken.None);
        var wav = Path.Combine(_folder, "meetings", Session, "system.wav");
        WriteWav(wav);
        // A .txt beside a session WAV counts as that file's transcript for speaker structuring,
        // and this test runs no transcription call.
        File.WriteAllText(Path.ChangeExtension(wav, ".txt"), "Guten Tag, hier spricht Carla.");
        // The participants saved in the session info show up in the speaker text as its Teilnehmer
        // line.
        recorder.SaveSessionInfo(Session, new MeetingSessionInfo { Participants = ["Carla"] });

        var result = await recorder.StructureSpeakersAsync(CancellationToken.None);

        Assert.Equal("Für die aktuelle Meeting-Sitzung liegt noch kein Transkript vor.", before.Message);
        Assert.True(result.Success, result.Message);
        var text = recorder.GetSpeakerText(Session);
        Assert.Contains("Teilnehmer: Carla.", text);
        // Each transcript line is prefixed with its WAV file name in brackets.
        Assert.Contains("[system.wav] Guten Tag, hier spricht Carla.", text);
    }

    [Fact]
    public async Task Recording_answers_only_on_windows()
    {
        // The assertions cover only the non-Windows answers, so on Windows the test passes without
        // building any services.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var recorder = Services().GetRequiredService<MeetingRecorderService>();

        var start = await recorder.StartAsync(null, null, CancellationToken.None);
        // Stop with no recording running reports that none is running, instead of failing in some
        // other way.
        var stop = await recorder.StopAsync();

        Assert.Equal((false, "Die Meeting-Aufnahme ist nur unter Windows verfügbar."), (start.Success, start.Message));
        Assert.Equal("Es läuft keine Meeting-Aufnahme.", stop.Message);
        // GetStatus is called twice, and both calls report the recorder as unsupported and not
        // recording.
        Assert.Equal((false, false), (recorder.GetStatus().Supported, recorder.GetStatus().IsRecording));
        Assert.Empty(recorder.GetAudioDevices());
    }

    [Fact]
    public void Delete_removes_the_session_and_nothing_outside_the_meeting_folder()
    {
        var recorder = Services().GetRequiredService<MeetingRecorderService>();
        WriteWav(Path.Combine(_folder, "meetings", Session, "system.wav"));
        // This WAV sits one level above the meetings folder and must survive the deletes below.
        var outside = Path.Combine(_folder, "keep.wav");
        WriteWav(outside);

        var deleted = recorder.DeleteRecording(Session);
        // "../keep.wav" points out of the meetings folder and is refused as an invalid path; the
        // File.Exists check below confirms the file is still there.
        var escaped = recorder.DeleteRecording("../keep.wav");

        Assert.True(deleted.Success, deleted.Message);
        Assert.Empty(recorder.GetRecordingSessions());
        Assert.Equal("Ungültiger Pfad.", escaped.Message);
        Assert.True(File.Exists(outside));
    }

    [Fact]
    public async Task Dispatch_reaches_the_portal_and_needs_a_target()
    {
        var dispatcher = Services().GetRequiredService<IMeetingPortalDispatcher>();

        var sent = await dispatcher.DispatchAsync(new MeetingPortalDispatchRequest
        {
            Subject = "Kickoff Muster GmbH", Description = "Besprochen: Angebot", CompanyExternalId = "acc-7", TargetDisplayName = "Muster GmbH",
        }, CancellationToken.None);
        // With SendToPortal false and no other target chosen, the dispatcher refuses with the
        // no-target message.
        var none = await dispatcher.DispatchAsync(new MeetingPortalDispatchRequest { SendToPortal = false }, CancellationToken.None);

        Assert.True(sent.Success, sent.Message);
        Assert.StartsWith("Portal: übertragen", sent.Message);
        // The activity is looked up in the portal store by its subject, and it must have the
        // Meeting type plus the description and company id that were passed in.
        var activity = portal.Store.Read(d => d.Activities.Single(a => a.Subject == "Kickoff Muster GmbH"));
        Assert.Equal(("Meeting", "Besprochen: Angebot", "acc-7"), (activity.Type, activity.Description, activity.CompanyExternalId));
        Assert.Equal((false, "Bitte mindestens ein Ziel auswählen."), (none.Success, none.Message));
    }

    /// <summary>The connector's own registration, with its settings on the stand-ins and the meeting folder here.</summary>
    private IServiceProvider Services()
    {
        // Each test calls Services() exactly once, so _app holds the only app that Dispose has to
        // shut down.
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddConnectorServices(builder.Configuration);
        // This registration comes after AddConnectorServices, so the stub wins: its portal fields
        // come from the fixture and MeetingRecordingDirectory points into the temporary folder.
        builder.Services.AddSingleton<IConnectorSettingsStore>(new SettingsStub(portal.Settings() with { MeetingRecordingDirectory = Path.Combine(_folder, "meetings") }));
        // The AI settings cache is given a file in the temporary folder and the current UTC time
        // as its clock, and it uses the container's portal publisher.
        builder.Services.AddSingleton<IPortalAiSettingsCacheService>(sp => new PortalAiSettingsCacheService(sp.GetRequiredService<IPortalEventPublisher>(),
            NullLogger<PortalAiSettingsCacheService>.Instance, Path.Combine(_folder, "ai.json"), () => DateTimeOffset.UtcNow));
        _app = builder.Build();
        return _app.Services;
    }

    /// <summary>One second of silence, 8 kHz mono.</summary>
    private static void WriteWav(string path)
    {
        // Creates the session folder if it does not exist yet, so callers can pass a path below a
        // folder that has not been made.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // At 16-bit mono and 8000 Hz a sample is 2 bytes, so the 16000 zero bytes written next are
        // 8000 samples, which is one second of silence.
        using var writer = new WaveFileWriter(path, new WaveFormat(8000, 16, 1));
        writer.Write(new byte[16000], 0, 16000);
    }
}
