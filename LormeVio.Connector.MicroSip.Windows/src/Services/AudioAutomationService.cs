/*
 * Keeps a cached settings snapshot, the resolved ringing device name and the level-control device
 * list, all refreshed together by RefreshConfigurationAsync and read under one lock. Softphone
 * hook events start or stop a looping ringing signal, whose cancellation source marks it as
 * active. The signal is synthesized from a tone pattern into float samples and played through
 * WASAPI until playback runs out or it is cancelled. Tests, background playback and failures all
 * end in Record, so the status snapshot reports the last outcome. StartAsync loads the
 * configuration, and StopAsync cancels any ringing that is still running.
 */
using System.Globalization;
using System.Speech.Synthesis;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Audio automation: rings the custom ringing signal from an incoming call's hook until the call is
/// answered, ends or is busy, plays the signal or speaks the consent prompt as a test, and hands the
/// active level control to the LormeVioWaveMapper devices. The decisions run everywhere; sound goes
/// through Core Audio (NAudio) and the speech synthesizer, on Windows only.
/// </summary>
public sealed class AudioAutomationService(
    IConnectorSettingsStore settingsStore,
    IAudioDeviceCatalogService audioDeviceCatalog,
    IVirtualAudioAdapterService virtualAudioAdapter,
    ILogger<AudioAutomationService> logger) : IAudioAutomationService, IHostedService
{
    private const string UnavailableMessage = "Die Audio-Automatik ist nur unter Windows verfügbar.";
    private const string DefaultDeviceName = "Standardgerät";

    /// <summary>
    /// One cycle of each ringing pattern: tone frequency in Hz (0 = pause) and length in
    /// milliseconds. An unknown pattern name rings "default".
    /// </summary>
    private static readonly Dictionary<string, (int FrequencyHz, int Milliseconds)[]> RingingPatterns =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["default"] = [(880, 300), (660, 300), (0, 1400)],
            ["classic"] = [(425, 1000), (0, 4000)],
            ["pulse"] = [(800, 150), (0, 100), (800, 150), (0, 100), (800, 150), (0, 1350)],
        };

    /// <summary>
    /// Guards every mutable field below, so a status snapshot never mixes values from two updates.
    /// </summary>
    private readonly Lock _gate = new();
    private ConnectorSettings? _settings;
    /// <summary>
    /// Holds the placeholder label until a refresh finds a render device whose id matches the
    /// configured one.
    /// </summary>
    private string _ringingDevice = DefaultDeviceName;
    private IReadOnlyList<string> _levelControlDevices = [];
    /// <summary>
    /// Non-null while the signal counts as active, including off Windows where nothing is actually
    /// played.
    /// </summary>
    private CancellationTokenSource? _ringing;
    private string? _lastHookEvent;
    private DateTimeOffset? _lastHookAt;
    private ConnectorActionResult? _lastAction;

    public Task StartAsync(CancellationToken cancellationToken) => RefreshConfigurationAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancels the ringing loop so that no playback task keeps running after the host stops.
        StopRingingSignal();
        return Task.CompletedTask;
    }

    public async Task RefreshConfigurationAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // Off Windows, or without a working audio system, no device is listed and the host still
        // starts.
        IReadOnlyCollection<AudioDeviceDescriptor> devices = [];
        try
        {
            devices = OperatingSystem.IsWindows() ? audioDeviceCatalog.GetDevices() : [];
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Audiogeräte konnten nicht gelesen werden.");
        }

        // Only the display name is cached here; PlaySignalAsync resolves the device again at play
        // time.
        var ringingDevice = devices.FirstOrDefault(device => IsRingingDevice(device, settings))?.DisplayName ?? DefaultDeviceName;
        var levelControlDevices = devices
            .Where(device => LormeVioWaveMapperDeviceNames.Matches(device.DisplayName))
            .Select(device => device.DisplayName)
            .ToArray();
        // The level-control settings are pushed to the adapter only when at least one
        // LormeVioWaveMapper device is present.
        if (levelControlDevices.Length > 0)
        {
            await virtualAudioAdapter.SyncLevelControlSettingsAsync(settings, cancellationToken);
        }

        // All three values are replaced in one locked assignment, so readers see either the old
        // set or the new set.
        lock (_gate)
        {
            (_settings, _ringingDevice, _levelControlDevices) = (settings, ringingDevice, levelControlDevices);
        }
    }

    public async Task<AudioAutomationStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken)
    {
        // Loads settings lazily if the service is queried before StartAsync has run.
        var settings = await GetSettingsAsync(cancellationToken);
        lock (_gate)
        {
            return new AudioAutomationStatusSnapshot
            {
                Available = OperatingSystem.IsWindows(),
                Message = OperatingSystem.IsWindows() ? string.Empty : UnavailableMessage,
                CustomRingingSignalEnabled = settings.EnableCustomRingingSignal,
                RingingSignalActive = _ringing is not null,
                RingingSignalPattern = ResolvePattern(settings.CustomRingingSignalPattern),
                RingingSignalVolumePercent = settings.CustomRingingSignalVolumePercent,
                RingingSignalDevice = _ringingDevice,
                LastHookEvent = _lastHookEvent,
                LastHookAt = _lastHookAt,
                ActiveLevelControlEnabled = settings.EnableActiveLevelControl,
                LevelControlDevices = _levelControlDevices,
                LastAction = _lastAction,
            };
        }
    }

    public async Task<ConnectorActionResult> TestRingSignalAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Record(ConnectorActionResult.Fail("Das Klingelsignal kann nur unter Windows abgespielt werden."));
        }

        // Uses the store's current settings rather than the cached copy and plays a single cycle.
        return await PlaySignalAsync(await settingsStore.GetAsync(cancellationToken), loop: false, cancellationToken);
    }

    public async Task<ConnectorActionResult> TestConsentPromptAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Record(ConnectorActionResult.Fail("Die Einwilligungsabfrage kann nur unter Windows gesprochen werden."));
        }

        var settings = await settingsStore.GetAsync(cancellationToken);
        try
        {
            // The token only keeps the task from starting; once speaking has begun it runs to the
            // end, and a cancellation before the start propagates without being recorded.
            await Task.Run(() => Speak(settings.RecordingConsentPrompt), cancellationToken);
            return Record(ConnectorActionResult.Ok("Die Einwilligungsabfrage wurde gesprochen."));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogWarning(exception, "Einwilligungsabfrage konnte nicht gesprochen werden.");
            return Record(ConnectorActionResult.Fail($"Die Einwilligungsabfrage konnte nicht gesprochen werden: {exception.Message}"));
        }
    }

    /// <summary>
    /// The hook carries no direction: the softphone reports an incoming call with call-start, and
    /// the signal rings until call-answer, call-end or call-busy. Other events change nothing.
    /// </summary>
    public async Task HandleMicroSipHookAsync(MicroSipHookRequest request, CancellationToken cancellationToken)
    {
        var settings = await GetSettingsAsync(cancellationToken);
        // Normalises the event name, for example " Call-Start " becomes "call-start"; a missing
        // event stays null.
        var eventType = request.EventType?.Trim().ToLowerInvariant();
        lock (_gate)
        {
            (_lastHookEvent, _lastHookAt) = (eventType, DateTimeOffset.Now);
        }

        switch (eventType)
        {
            // When the custom signal is disabled, call-start matches no case and nothing happens.
            case "call-start" when settings.EnableCustomRingingSignal:
                StartRingingSignal(settings);
                break;

            case "call-answer":
            case "call-end":
            case "call-busy":
                StopRingingSignal();
                break;
        }
    }

    private async Task<ConnectorSettings> GetSettingsAsync(CancellationToken cancellationToken)
    {
        if (_settings is null)
        {
            await RefreshConfigurationAsync(cancellationToken);
        }

        return _settings!;
    }

    private void StartRingingSignal(ConnectorSettings settings)
    {
        CancellationTokenSource ringing;
        lock (_gate)
        {
            // A second call-start while the signal is ringing keeps the first loop instead of
            // starting another.
            if (_ringing is not null)
            {
                return;
            }

            // The source is created and stored inside the lock, so concurrent starts produce at
            // most one loop.
            _ringing = ringing = new CancellationTokenSource();
        }

        logger.LogInformation("Klingelsignal gestartet ({Pattern}, {Volume} %).", ResolvePattern(settings.CustomRingingSignalPattern), settings.CustomRingingSignalVolumePercent);
        if (OperatingSystem.IsWindows())
        {
            // The task is not awaited; its outcome reaches the status only through Record inside
            // PlaySignalAsync.
            _ = Task.Run(() => PlaySignalAsync(settings, loop: true, ringing.Token));
        }
    }

    private void StopRingingSignal()
    {
        CancellationTokenSource? ringing;
        lock (_gate)
        {
            (ringing, _ringing) = (_ringing, null);
        }

        // The source is taken out under the lock and cancelled outside it, and a stop with nothing
        // ringing does nothing.
        ringing?.Cancel();
    }

    /// <summary>
    /// Plays the signal on the chosen device, or on the default playback device when none is chosen
    /// or the chosen one is gone: once, or in a loop until cancelled.
    /// </summary>
    private async Task<ConnectorActionResult> PlaySignalAsync(ConnectorSettings settings, bool loop, CancellationToken cancellationToken)
    {
        try
        {
            // Resolving the device here means that a device removed since the last refresh falls
            // back to the default endpoint.
            var chosen = audioDeviceCatalog.GetDevices().FirstOrDefault(device => IsRingingDevice(device, settings));
            using var enumerator = new MMDeviceEnumerator();
            using var device = chosen is null
                ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                : enumerator.GetDevice(chosen.Id);
            using var client = device.AudioClient;
            // Samples are built for the device's own mix rate and channel count, for example 48000
            // Hz stereo, so no resampling is needed.
            var format = WaveFormat.CreateIeeeFloatWaveFormat(client.MixFormat.SampleRate, client.MixFormat.Channels);
            var samples = BuildSignal(settings.CustomRingingSignalPattern, settings.CustomRingingSignalVolumePercent, format.SampleRate, format.Channels);
            // Opens a shared-mode, event-driven WASAPI output with 100 ms latency.
            using var output = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
            output.Init(new SignalSampleProvider(samples, format, loop));
            output.Play();
            // Polls every 50 ms. A single cycle ends when the provider runs dry and playback
            // stops, while a loop ends only on cancellation, which is still recorded as Ok.
            while (output.PlaybackState == PlaybackState.Playing && !cancellationToken.IsCancellationRequested)
            {
                // The delay ignores the token, so cancellation ends the loop through the condition
                // instead of throwing.
                await Task.Delay(50, CancellationToken.None);
            }

            output.Stop();
            return Record(ConnectorActionResult.Ok("Das Klingelsignal wurde abgespielt."));
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Klingelsignal konnte nicht abgespielt werden.");
            return Record(ConnectorActionResult.Fail($"Das Klingelsignal konnte nicht abgespielt werden: {exception.Message}"));
        }
    }

    private static void Speak(string text)
    {
        using var synthesizer = new SpeechSynthesizer();
        synthesizer.SelectVoiceByHints(VoiceGender.NotSet, VoiceAge.NotSet, 0, CultureInfo.GetCultureInfo("de-DE"));
        synthesizer.SetOutputToDefaultAudioDevice();
        synthesizer.Speak(text);
    }

    private ConnectorActionResult Record(ConnectorActionResult result)
    {
        lock (_gate)
        {
            _lastAction = result;
        }

        return result;
    }

    private static bool IsRingingDevice(AudioDeviceDescriptor device, ConnectorSettings settings)
        => device.Direction == "render"
           && string.Equals(device.Id, settings.CustomRingingSignalDeviceId?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static string ResolvePattern(string? pattern)
        => pattern is not null && RingingPatterns.ContainsKey(pattern.Trim()) ? pattern.Trim().ToLowerInvariant() : "default";

    /// <summary>
    /// One cycle of the pattern as interleaved float samples at the volume; each tone fades in and
    /// out over 5 ms so that it does not click.
    /// </summary>
    private static float[] BuildSignal(string? pattern, int volumePercent, int sampleRate, int channels)
    {
        // Volume is clamped, so 150 gives a gain of 1.0 and 50 gives 0.5.
        var gain = Math.Clamp(volumePercent, 0, 100) / 100f;
        var samples = new List<float>();
        foreach (var (frequency, milliseconds) in RingingPatterns[ResolvePattern(pattern)])
        {
            // Example: at 48000 Hz a 300 ms tone gives 14400 frames, and a full "default" cycle of
            // 2000 ms gives 96000 frames.
            var frames = sampleRate * milliseconds / 1000;
            // 5 ms equals sampleRate / 200, which is 240 frames at 48000 Hz; the value is never
            // below 1, so the division cannot be by zero.
            var fade = Math.Max(1, sampleRate / 200);
            for (var frame = 0; frame < frames; frame++)
            {
                // The envelope rises from 0 at the first frame to 1 at frame 240 (0.5 at frame
                // 120) and falls symmetrically to 0 at the last frame.
                var envelope = Math.Min(1f, Math.Min(frame, frames - 1 - frame) / (float)fade);
                // Phase restarts at frame 0 for every tone; pauses with frequency 0 produce
                // silence.
                var value = frequency == 0 ? 0f : gain * envelope * MathF.Sin(2 * MathF.PI * frequency * frame / sampleRate);
                // Writes the same value once per channel, giving interleaved frames.
                samples.AddRange(Enumerable.Repeat(value, channels));
            }
        }

        return samples.ToArray();
    }

    private sealed class SignalSampleProvider(float[] samples, WaveFormat waveFormat, bool loop) : ISampleProvider
    {
        private int _position;

        public WaveFormat WaveFormat => waveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            var written = 0;
            // In single mode the method stops at the end of the samples and returns fewer than
            // count, then 0; in loop mode it always fills the buffer.
            while (written < count && (loop || _position < samples.Length))
            {
                // Wraps the position back to the start once a full cycle has been copied.
                _position %= samples.Length;
                var length = Math.Min(count - written, samples.Length - _position);
                Array.Copy(samples, _position, buffer, offset + written, length);
                (_position, written) = (_position + length, written + length);
            }

            return written;
        }
    }
}
