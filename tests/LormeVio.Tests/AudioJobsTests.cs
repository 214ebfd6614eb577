/*
 * Tests the audio automation and the audio watchdog as the connector's own registration builds
 * them, each test working in its own temporary data folder that Dispose removes. The first test
 * drives the ringing signal through the softphone hook route. It reads each decision back from the
 * automation's status snapshot rather than listening for sound, so it can run on any platform. The
 * second test replaces the device catalog with a fixed in-memory list and checks which configured
 * devices the watchdog reports as missing.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// Audio automation (ringing signal from the softphone hook) and the audio watchdog, through the
/// program's own registration. Playback is Windows-only; the decisions are read from the status.
/// </summary>
public sealed class AudioJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh folder and no
    /// settings carry over between tests.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lormevio-audio-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Incoming_call_start_rings_until_answer_end_or_busy_and_not_with_the_setting_off()
    {
        await using var app = RoutePipeline.Connector(_root);
        var pipeline = new RoutePipeline(app);
        var automation = app.Services.GetRequiredService<IAudioAutomationService>();
        var store = app.Services.GetRequiredService<IConnectorSettingsStore>();
        // The flag is saved before the first hook so that a call start turns the ringing signal
        // on. The `with` expression changes only that one setting.
        await store.SaveAsync(await store.GetAsync(CancellationToken.None) with { EnableCustomRingingSignal = true }, CancellationToken.None);
        // Posts a hook event with a fixed caller number through the route pipeline, then returns
        // the status as it stands right after.
        async Task<AudioAutomationStatusSnapshot> Hook(string eventType)
        {
            await pipeline.SendAsync("POST", "/api/hooks/microsip", new { eventType, parameter = "+49301234567" });
            return await automation.GetStatusAsync(CancellationToken.None);
        }

        // Each ending event gets its own start first, so every stop is checked against an active
        // signal.
        foreach (var stop in new[] { "call-answer", "call-end", "call-busy" })
        {
            // The padded, mixed-case event type still counts as a call start.
            Assert.True((await Hook(" Call-Start ")).RingingSignalActive);
            Assert.False((await Hook(stop)).RingingSignalActive);
        }

        // The saved pattern reaches the automation once it re-reads the settings.
        await store.SaveAsync(await store.GetAsync(CancellationToken.None) with { EnableCustomRingingSignal = false, CustomRingingSignalPattern = "Classic" }, CancellationToken.None);
        // The automation keeps the settings it last read, so without this call it would still ring
        // and report the old pattern.
        await automation.RefreshConfigurationAsync(CancellationToken.None);
        var off = await Hook("call-start");
        Assert.False(off.RingingSignalActive);
        // The pattern saved as "Classic" comes back lower-case, and the hook event is still
        // recorded although no ringing starts.
        Assert.Equal(("classic", "call-start"), (off.RingingSignalPattern, off.LastHookEvent));
        if (!OperatingSystem.IsWindows())
        {
            Assert.Contains("nur unter Windows", off.Message);
            Assert.False((await automation.TestRingSignalAsync(CancellationToken.None)).Success);
            Assert.False((await automation.TestConsentPromptAsync(CancellationToken.None)).Success);
        }
    }

    [Fact]
    public async Task Watchdog_reports_a_chosen_device_that_the_catalog_lacks()
    {
        var catalog = new CatalogStub(
            new AudioDeviceDescriptor("{speaker}", "Lautsprecher", "render", IsDefault: true, IsDefaultCommunications: false),
            new AudioDeviceDescriptor("{headset}", "Headset", "render", IsDefault: false, IsDefaultCommunications: true),
            new AudioDeviceDescriptor("{mic}", "Mikrofon", "capture", IsDefault: true, IsDefaultCommunications: true));
        // For a single-service lookup the last registration wins, so the stub takes the place of
        // the real catalog.
        await using var app = RoutePipeline.Connector(_root, services => services.AddSingleton<IAudioDeviceCatalogService>(catalog));
        // The status is read through the interface below, so the test relies on it reaching the
        // same instance that Check runs on.
        var watchdog = app.Services.GetRequiredService<AudioWatchdogService>();

        // "{HEADSET}" differs from the catalog id only in case and is not reported as missing. The
        // padded " {gone} " is reported trimmed.
        watchdog.Check(new ConnectorSettings
        {
            MicroSipAudioOutputDeviceId = "{HEADSET}",
            MicroSipAudioInputDeviceId = " {gone} ",
        });

        var status = await app.Services.GetRequiredService<IAudioWatchdogService>().GetStatusAsync(CancellationToken.None);
        Assert.Equal(["MicroSipAudioInputDeviceId: {gone}"], status.MissingDevices);
        // Default devices are keyed by German role labels: the default render device and the
        // default communications render device.
        Assert.Equal(("Lautsprecher", "Headset"), (status.DefaultDevices["Wiedergabe"], status.DefaultDevices["Kommunikation Wiedergabe"]));
        Assert.NotNull(status.LastCheckAt);
    }

    /// <summary>
    /// Returns the fixed list, and its id lookup compares the id exactly, including case.
    /// </summary>
    private sealed class CatalogStub(params AudioDeviceDescriptor[] devices) : IAudioDeviceCatalogService
    {
        public IReadOnlyCollection<AudioDeviceDescriptor> GetDevices() => devices;

        public AudioDeviceDescriptor? GetDeviceById(string deviceId) => devices.FirstOrDefault(device => device.Id == deviceId);
    }
}
