/*
 * Drives the recording forwarder, taken from the connector's own service registration, over WAV
 * and MP3 files written into a temp folder for each test. Each file name carries the start time,
 * direction and number. A test writes its files, builds a provider through Services and calls the
 * forwarder's forward, queue, preview and delete methods. It then checks the queue entries and
 * what the portal fixture's store received. Settings live in a SettingsStub kept in _settings, so
 * a test can change them between forwarder calls and see the next run react to the change.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The recording jobs (queue, forward, AI preview, delete) through the forwarder as the program
/// registers it, against the portal and Mistral stand-ins, on recordings in a temp folder.
/// </summary>
public sealed class RecordingJobsTests(PortalStandInFixture portal) : IClassFixture<PortalStandInFixture>, IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder for its
    /// recordings and the AI cache file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-recordings-").FullName;
    /// <summary>
    /// Set inside Services when the provider is built, so a test must call Services before it saves
    /// changed settings through it.
    /// </summary>
    private SettingsStub _settings = null!;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Recording_in_the_folder_is_uploaded_with_its_transcript_and_done()
    {
        // 48000 data bytes at 16000 bytes a second make 3 seconds, and the date and time in the
        // name become the local start time.
        Write("20261213_141502_out_+49301234567.wav", Wave(3 * 16000));
        await using var services = Services(Forwarding());
        var forwarder = services.GetRequiredService<ICallRecordingForwarder>();

        // The second run finds nothing new and reports 0 uploaded, so each recording goes out
        // once.
        var forwarded = await forwarder.ForwardPendingRecordingsAsync(CancellationToken.None);
        var again = await forwarder.ForwardPendingRecordingsAsync(CancellationToken.None);
        var entry = Assert.Single((await forwarder.GetQueueAsync(CancellationToken.None)).Items);

        Assert.True(forwarded.Success, forwarded.Message);
        Assert.Equal(("1", "0"), (forwarded.Metadata!["uploaded"], again.Metadata!["uploaded"]));
        Assert.Equal(("+49301234567", "Outbound", 3, new DateTimeOffset(new DateTime(2026, 12, 13, 14, 15, 2, DateTimeKind.Local))),
            (entry.PhoneNumber, entry.Direction, entry.DurationSeconds, entry.StartedAt));
        Assert.NotNull(entry.PortalUploadedAt);
        Assert.NotNull(entry.TranscriptProcessedAt);
        Assert.True(File.Exists(entry.ArtifactPath));
        // The portal record is found through the entry's RecordingId, sent as ExternalRecordingId.
        // Its transcript must carry the header values: 8000 Hz (16000 bytes a second over 2-byte
        // mono samples) and 3.0 seconds.
        var stored = Assert.Single(portal.Store.Read(d => d.Recordings.Where(r => r.Request.ExternalRecordingId == entry.RecordingId).ToList()));
        Assert.Contains("WAV, 8000 Hz, 1 Kanal/Kanäle, 3.0 Sekunden", stored.Request.TranscriptText);
        Assert.Equal(("audio/wav", 3, "Outbound"), (stored.ContentType, stored.Request.DurationSeconds, stored.Request.Direction));
        // The upload also registers the recording against the portal's transcription quota.
        Assert.Contains(entry.RecordingId, portal.Store.Read(d => d.QuotaRegistrations.Select(q => q.ExternalRecordingId).ToList()));
    }

    [Fact]
    public async Task Recording_stays_and_says_why_while_forwarding_is_off_or_consent_missing()
    {
        // An MP3 has no header to read: it lasts from the start in its name to its last write.
        var path = Write("20261213_150000_in_+4930111222.mp3", [0xFF, 0xFB, 0x90, 0x00]);
        // A last write at 15:01:05 against the start of 15:00:00 in the name gives the 65 seconds
        // checked below.
        File.SetLastWriteTime(path, new DateTime(2026, 12, 13, 15, 1, 5));
        // Forwarding and transcription start off, and the consent check is on with no consent
        // confirmed yet.
        await using var services = Services(Forwarding() with
        {
            ForwardCallRecordingsToPortal = false, EnableRecordingTranscription = false, EnableRecordingConsentCheck = true,
        });
        var forwarder = services.GetRequiredService<ICallRecordingForwarder>();

        // With forwarding off, the run fails with a message and uploads nothing.
        var off = await forwarder.ForwardPendingRecordingsAsync(CancellationToken.None);
        // Saved into the stub the forwarder reads, so the next run sees forwarding on but still no
        // consent.
        await _settings.SaveAsync(await _settings.GetAsync(CancellationToken.None) with { ForwardCallRecordingsToPortal = true }, CancellationToken.None);
        // The recording is counted as withheld and stays in the queue with no upload time, and
        // PortalOutcome gives the reason.
        var withheld = await forwarder.ForwardPendingRecordingsAsync(CancellationToken.None);
        var waiting = Assert.Single((await forwarder.GetQueueAsync(CancellationToken.None)).Items);
        // Read before consent is given, so the later assertion shows that nothing reached the
        // portal while consent was missing.
        var uploadedBeforeConsent = portal.Store.Read(d => d.Recordings.Count(r => r.Request.ExternalRecordingId == waiting.RecordingId));
        await _settings.SaveAsync(await _settings.GetAsync(CancellationToken.None) with { RecordingConsentConfirmed = true }, CancellationToken.None);
        // Once consent is confirmed, the same pending recording uploads with its consent marked as
        // granted.
        var confirmed = await forwarder.ForwardPendingRecordingsAsync(CancellationToken.None);

        Assert.Equal((false, "Die Weiterleitung von Aufnahmen an das Portal ist deaktiviert."), (off.Success, off.Message));
        Assert.Equal((true, "1"), (withheld.Success, withheld.Metadata!["withheld"]));
        Assert.Equal(("Inbound", 65, null, 0), (waiting.Direction, waiting.DurationSeconds, waiting.PortalUploadedAt, uploadedBeforeConsent));
        Assert.StartsWith("Nicht übertragen: keine Zustimmung zur Aufzeichnung.", waiting.PortalOutcome);
        Assert.Equal("1", confirmed.Metadata!["uploaded"]);
        var stored = Assert.Single(portal.Store.Read(d => d.Recordings.Where(r => r.Request.ExternalRecordingId == waiting.RecordingId).ToList()));
        Assert.Equal((RecordingConsentDecisions.Granted, true, "audio/mpeg"), (stored.Request.ConsentStatus, stored.Request.ConsentGranted, stored.ContentType));
    }

    [Fact]
    public async Task Portal_failure_leaves_the_recording_pending_with_the_message()
    {
        Write("20261213_160000_out_+4930333444.wav", Wave(2 * 16000));
        // Uses a key the portal refuses and turns transcription off, so only the upload can fail.
        await using var services = Services(Forwarding() with { ApiKey = "wrong-key", EnableRecordingTranscription = false });
        var forwarder = services.GetRequiredService<ICallRecordingForwarder>();

        // The refused upload counts as failed and makes the whole run unsuccessful.
        var refused = await forwarder.ForwardPendingRecordingsAsync(CancellationToken.None);
        var pending = Assert.Single((await forwarder.GetQueueAsync(CancellationToken.None)).Items);
        // Switching back to key-1 and running again uploads the same entry, which shows that a
        // failure leaves the recording pending.
        await _settings.SaveAsync(await _settings.GetAsync(CancellationToken.None) with { ApiKey = "key-1" }, CancellationToken.None);
        var retried = await forwarder.ForwardPendingRecordingsAsync(CancellationToken.None);

        Assert.Equal((false, "1"), (refused.Success, refused.Metadata!["failed"]));
        Assert.Null(pending.PortalUploadedAt);
        Assert.Contains("HTTP 401", pending.PortalOutcome);
        Assert.Equal((true, "1"), (retried.Success, retried.Metadata!["uploaded"]));
    }

    [Fact]
    public async Task Ai_preview_gives_transcript_correction_and_summary_within_the_quota()
    {
        Write("20261213_170000_in_+4930555666.wav", Wave(4 * 16000));
        // One byte a second: 4000 seconds are more than the day's 60 minutes.
        Write("20261213_171500_in_+4930555777.wav", Wave(4000, byteRate: 1));
        // Transcription is off for forwarding, yet the preview still runs the AI steps on request.
        await using var services = Services(Forwarding() with { EnableRecordingTranscription = false });
        var forwarder = services.GetRequiredService<ICallRecordingForwarder>();

        // The preview is requested by RecordingId, which is the file name without its extension.
        var preview = await forwarder.PreviewProcessingAsync(new RecordingAiPreviewRequest { RecordingId = "20261213_170000_in_+4930555666" }, CancellationToken.None);
        // 4000 data bytes at 1 byte a second give 4000 seconds. The quota check refuses this
        // recording but still returns its entry.
        var overQuota = await forwarder.PreviewProcessingAsync(new RecordingAiPreviewRequest { RecordingId = "20261213_171500_in_+4930555777" }, CancellationToken.None);

        Assert.True(preview.Result.Success, preview.Result.Message);
        Assert.Contains("4.0 Sekunden", preview.TranscriptText);
        Assert.Contains("4.0 Sekunden", preview.SummaryText);
        Assert.Contains("4.0 Sekunden", preview.CorrectedText);
        // The preview stamps the entry as transcribed.
        Assert.NotNull(preview.Entry!.TranscriptProcessedAt);
        Assert.Equal((false, "Das heutige Transkriptionskontingent ist ausgeschöpft.", 4000), (overQuota.Result.Success, overQuota.Result.Message, overQuota.Entry!.DurationSeconds));
    }

    [Fact]
    public async Task Delete_removes_the_file_its_ai_result_and_its_entry()
    {
        var first = Write("20261214_090000_out_+4930777888.wav", Wave(16000));
        var second = Write("20261214_091500_in_+4930777999.wav", Wave(5 * 16000));
        // This name lacks the date, time, direction and number pattern, and the queue and
        // DeleteAll leave the file alone.
        var other = Write("urlaub.wav", Wave(16000));
        await using var services = Services(Forwarding());
        var forwarder = services.GetRequiredService<ICallRecordingForwarder>();
        // Forwarding first creates the AI artifact, whose file the delete must also remove.
        await forwarder.ForwardPendingRecordingsAsync(CancellationToken.None);
        var artifact = (await forwarder.GetQueueAsync(CancellationToken.None)).Items.Single(i => i.FilePath == first).ArtifactPath;

        var deleted = await forwarder.DeleteRecordingAsync(new DeleteRecordingRequest { RecordingId = "20261214_090000_out_+4930777888" }, CancellationToken.None);
        // Deleting the same id a second time fails because the entry and the file are already
        // gone.
        var missing = await forwarder.DeleteRecordingAsync(new DeleteRecordingRequest { RecordingId = "20261214_090000_out_+4930777888" }, CancellationToken.None);
        var left = (await forwarder.GetQueueAsync(CancellationToken.None)).Items.Select(i => i.FilePath).ToList();
        var all = await forwarder.DeleteAllRecordingsAsync(CancellationToken.None);

        Assert.True(deleted.Success, deleted.Message);
        Assert.False(File.Exists(first) || File.Exists(artifact));
        // The upload state file must no longer name the deleted recording.
        Assert.DoesNotContain("20261214_090000_out_+4930777888", File.ReadAllText(ConnectorStoragePaths.ResolveRecordingUploadStateFilePath()));
        Assert.False(missing.Success);
        // Only the second recording remains queued, because urlaub.wav never entered the queue.
        Assert.Equal([second], left);
        // DeleteAll counts only the one queued recording and spares urlaub.wav.
        Assert.Equal((true, "1 Aufnahmen gelöscht."), (all.Success, all.Message));
        Assert.Equal((false, true), (File.Exists(second), File.Exists(other)));
        Assert.Empty((await forwarder.GetQueueAsync(CancellationToken.None)).Items);
    }

    /// <summary>
    /// Takes the fixture's portal settings and points them at this test's folder with forwarding
    /// and transcription on. Tests switch parts off with with-expressions.
    /// </summary>
    private ConnectorSettings Forwarding() => portal.Settings() with
    {
        CallRecordingDirectory = _folder, ForwardCallRecordingsToPortal = true, EnableRecordingTranscription = true,
    };

    /// <summary>The program's registrations, with these settings and an AI settings cache of the test's own.</summary>
    private ServiceProvider Services(ConnectorSettings settings)
    {
        // The program's services are registered from an empty configuration. The stub and AI cache
        // registered after them are the ones GetRequiredService resolves.
        var services = new ServiceCollection().AddLogging();
        services.AddConnectorServices(new ConfigurationBuilder().Build());
        services.AddSingleton<IConnectorSettingsStore>(_settings = new SettingsStub(settings));
        // The cache file sits inside the test folder, so it belongs to this test and Dispose
        // removes it. The clock is the real UTC time.
        services.AddSingleton<IPortalAiSettingsCacheService>(sp => new PortalAiSettingsCacheService(sp.GetRequiredService<IPortalEventPublisher>(),
            NullLogger<PortalAiSettingsCacheService>.Instance, Path.Combine(_folder, "ai-cache.json"), () => DateTimeOffset.UtcNow));
        return services.BuildServiceProvider();
    }

    private string Write(string name, byte[] content)
    {
        // Returns the full path so tests can compare it with queue FilePath values and check
        // deleted files.
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>A 16-bit mono PCM WAV with the data size and byte rate given.</summary>
    private static byte[] Wave(int dataBytes, int byteRate = 16000)
    {
        // Writes the RIFF/WAVE layout: a RIFF size of 36 plus the data size, then a 16-byte fmt
        // chunk with format 1 (PCM), 1 channel, sample rate byteRate / 2, the byte rate, block
        // align 2 and 16 bits, then the data chunk. The duration is the data size divided by the
        // byte rate.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + dataBytes);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(byteRate / 2);
        writer.Write(byteRate);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(dataBytes);
        // Filler samples; only their count matters for the duration.
        writer.Write(Enumerable.Range(0, dataBytes).Select(i => (byte)(i * 7)).ToArray());
        writer.Flush();
        return stream.ToArray();
    }
}
