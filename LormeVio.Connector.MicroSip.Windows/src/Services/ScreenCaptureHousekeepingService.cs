/*
 * Records describing a retention marker (retention days, last run time, deleted files) and a
 * cleanup result, plus a background service that triggers screen-capture retention cleanup. The
 * service waits three minutes after the host starts, then loops: it reads the current connector
 * settings, passes them to ScreenCaptureService.RunRetentionCleanup, and waits six hours before
 * the next pass.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed record ScreenCaptureDeletedFile(string FileName, string Kind, DateTimeOffset DeletedAt);

public sealed record ScreenCaptureRetentionMarker(
    int RetentionDays,
    DateTimeOffset LastRunAt,
    List<ScreenCaptureDeletedFile> DeletedFiles);

public sealed record ScreenCaptureCleanupResult(bool Ran, int DeletedCount, int RetentionDays);

/// <summary>
/// Periodic screen-capture retention cleanup (ScreenCaptureRetentionDays): runs shortly after startup, then
/// every few hours.
/// </summary>
public sealed class ScreenCaptureRetentionHostedService(
    ScreenCaptureService screenCaptureService,
    IConnectorSettingsStore settingsStore,
    ILogger<ScreenCaptureRetentionHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The startup delay sits inside the outer try, so a shutdown during these three
            // minutes also ends quietly.
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Settings are read again on every pass, so a changed retention setting
                    // applies from the next run without a restart.
                    screenCaptureService.RunRetentionCleanup(await settingsStore.GetAsync(stoppingToken));
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation leaves the loop through the outer catch
                    // instead of being logged as a failed cleanup.
                    throw;
                }
                catch (Exception exception)
                {
                    // Any other failure is only logged; the loop keeps going and the next attempt
                    // still waits the full interval.
                    logger.LogWarning(exception, "Bereinigung der Bildschirmaufnahmen fehlgeschlagen — nächster Lauf in {Interval}.", Interval);
                }

                // The wait starts after the run finishes, so runs are six hours plus run time
                // apart.
                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }
}
