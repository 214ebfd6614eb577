/*
 * Exercises the screen-capture service and the upload service from hosts built on the connector's
 * own registration, with ScreenCaptureDirectory pointed at a temp folder. Capture writes files
 * into its screenshots and recordings subfolders with a chosen last-write age, which sets listing
 * order and retention. Connector builds the hosts with a SettingsStub but does not start them; one
 * test starts the tray service by hand. Uploads go to the portal fixture and are checked in its
 * store.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.HostedServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The screen-capture file jobs, retention and upload through the program's own registration, with the
/// capture folder in a temp folder and the upload going to the portal stand-in.
/// </summary>
public sealed class ScreenCaptureJobsTests(PortalStandInFixture portal) : IClassFixture<PortalStandInFixture>, IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Settings points the capture directory here.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-screen-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Captures_are_listed_renamed_and_deleted()
    {
        // The ages set the order: c.mp4 is newest, then b.jpg, then a.jpg. notiz.txt is not
        // expected in the listing.
        Capture("screenshots", "a.jpg", TimeSpan.FromHours(3));
        Capture("screenshots", "b.jpg", TimeSpan.FromHours(2));
        Capture("recordings", "c.mp4", TimeSpan.FromHours(1));
        Capture("screenshots", "notiz.txt", TimeSpan.Zero);
        using var host = Connector(Settings());
        var screen = host.Services.GetRequiredService<ScreenCaptureService>();

        // Listed newest first across both subfolders, with the kind taken from the subfolder.
        Assert.Equal([("recording", "c.mp4"), ("screenshot", "b.jpg"), ("screenshot", "a.jpg")],
            screen.GetCaptures().Select(c => (c.Kind, c.FileName)));

        // The analysis text is expected to be stored with its surrounding spaces trimmed.
        screen.SaveAnalysis("screenshot", "a.jpg", " Ein Angebot ");
        // Renaming to "b" is refused with the name-exists message, because the existing b.jpg
        // already holds that name.
        var refused = screen.RenameCapture("screenshot", "a.jpg", "b");
        var renamed = screen.RenameCapture("screenshot", "a.jpg", "Angebot Müller.jpg");
        Assert.Equal((false, "Eine Datei mit diesem Namen gibt es bereits."), (refused.Success, refused.Message));
        Assert.Equal((true, "Angebot Müller.jpg"), (renamed.Success, renamed.FileName));

        Assert.True(screen.DeleteCapture("recording", "c.mp4"));
        // A second delete of the same file returns false, as does a name that climbs out of its
        // folder.
        Assert.False(screen.DeleteCapture("recording", "c.mp4"));
        Assert.False(screen.DeleteCapture("screenshot", "../screenshots/b.jpg"));
        // The analysis moved with the rename.
        Assert.Equal([("Angebot Müller.jpg", "Ein Angebot"), ("b.jpg", "")],
            screen.GetCaptures().Select(c => (c.FileName, c.AnalysisText)).Order());
    }

    [Fact]
    public void Retention_deletes_only_captures_older_than_the_days()
    {
        Capture("screenshots", "alt.jpg", TimeSpan.FromDays(10));
        Capture("screenshots", "neu.jpg", TimeSpan.FromDays(2));
        Capture("recordings", "alt.mp4", TimeSpan.FromDays(10));
        using var host = Connector(Settings());
        var screen = host.Services.GetRequiredService<ScreenCaptureService>();

        // Zero days means the cleanup does not run, and all three captures stay.
        var kept = screen.RunRetentionCleanup(Settings() with { ScreenCaptureRetentionDays = 0 });
        Assert.Equal((false, 3), (kept.Ran, screen.GetCaptures().Count));

        // With 7 days, the two 10-day-old files go and the 2-day-old one stays.
        var run = screen.RunRetentionCleanup(Settings() with { ScreenCaptureRetentionDays = 7 });
        Assert.Equal((true, 2, 7), (run.Ran, run.DeletedCount, run.RetentionDays));
        Assert.Equal(["neu.jpg"], screen.GetCaptures().Select(c => c.FileName));
        // The marker file in the capture folder records the retention days and each deleted file.
        var marker = JsonSerializer.Deserialize<ScreenCaptureRetentionMarker>(
            File.ReadAllText(Path.Combine(_folder, ScreenCaptureService.MarkerFileName)), JsonSerializerOptions.Web)!;
        Assert.Equal(7, marker.RetentionDays);
        Assert.Equal(["alt.jpg", "alt.mp4"], marker.DeletedFiles.Select(f => f.FileName).Order());
    }

    [Fact]
    public async Task Upload_reaches_the_target_with_the_key_header_and_needs_an_endpoint()
    {
        // The content "bilddaten" is written, so the expected SHA-256 can be computed from the
        // same bytes.
        Capture("screenshots", "shot.png", TimeSpan.Zero, "bilddaten");
        var target = Settings() with
        {
            ScreenCaptureUploadEndpointUrl = portal.BaseUrl + "/stand-in/screen-captures",
            ScreenCaptureUploadApiKey = "key-1",
        };
        // Three separate hosts share the same folder and file but differ in key or endpoint.
        using var host = Connector(target);
        using var wrongKey = Connector(target with { ScreenCaptureUploadApiKey = "falsch" });
        using var noEndpoint = Connector(Settings());

        var uploaded = await host.Services.GetRequiredService<ScreenCaptureUploadService>().UploadAsync("screenshot", "shot.png", CancellationToken.None);
        var refused = await wrongKey.Services.GetRequiredService<ScreenCaptureUploadService>().UploadAsync("screenshot", "shot.png", CancellationToken.None);
        var unset = await noEndpoint.Services.GetRequiredService<ScreenCaptureUploadService>().UploadAsync("screenshot", "shot.png", CancellationToken.None);

        Assert.True(uploaded.Success, uploaded.Message);
        var stored = Assert.Single(portal.Store.Read(d => d.ScreenCaptures.ToList()));
        // The portal stores the kind, the name, the content type matching the .png file and the
        // lowercase hex SHA-256 of the bytes.
        Assert.Equal(("screenshot", "shot.png", "image/png", Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("bilddaten")))),
            (stored.Kind, stored.FileName, stored.ContentType, stored.Sha256));
        // After a successful upload, later listings show the capture as uploaded.
        Assert.True(host.Services.GetRequiredService<ScreenCaptureService>().GetCaptures().Single().UploadedRemotely);
        Assert.Equal((false, "Upload fehlgeschlagen: HTTP 401."), (refused.Success, refused.Message));
        Assert.Equal((false, "Für Bildschirmaufnahmen ist kein Upload-Ziel eingestellt."), (unset.Success, unset.Message));
    }

    [Fact]
    public async Task Off_windows_capturing_answers_windows_only_and_no_region_capture_starts()
    {
        // Capture works on Windows, so the test checks only the answers given elsewhere.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        using var host = Connector(Settings());
        var tray = host.Services.GetRequiredService<ConnectorTrayHostedService>();
        // The tray hosted service is started by hand because the host itself is not run, and it is
        // stopped at the end.
        await tray.StartAsync(CancellationToken.None);
        var screen = host.Services.GetRequiredService<ScreenCaptureService>();

        Assert.False(await host.Services.GetRequiredService<IScreenRegionCaptureTrigger>().TriggerRegionCaptureAsync(CancellationToken.None));
        Assert.Contains("nur unter Windows", screen.CaptureScreenshot(new ScreenshotRequest()).Message);
        Assert.Contains("nur unter Windows", screen.StartRecording(new ScreenshotRequest()).Message);
        Assert.Empty(screen.GetTargets());
        await tray.StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// Only the capture folder is set and no upload endpoint, which the no-endpoint case relies on.
    /// </summary>
    private ConnectorSettings Settings() => new() { ScreenCaptureDirectory = _folder };

    /// <summary>The connector's own services, with these settings.</summary>
    private static IHost Connector(ConnectorSettings settings)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddConnectorServices(builder.Configuration);
        // Registered after the program's services, so this stub is the store that gets resolved.
        builder.Services.AddSingleton<IConnectorSettingsStore>(new SettingsStub(settings));
        return builder.Build();
    }

    private void Capture(string folder, string name, TimeSpan age, string content = "bild")
    {
        var path = Path.Combine(_folder, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        // The age is applied to the last-write time in UTC.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
    }
}
