using LormeVio.Connector.MicroSip.Windows.Services.License;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Periodic licence check against the portal: the start only evaluates offline, so the first online
/// check runs shortly after startup, then every 15 minutes (the service's network refresh interval).
/// </summary>
public sealed class LicenseRefreshHostedService(
    ILicenseStateService licenseStateService,
    ILogger<LicenseRefreshHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await licenseStateService.RefreshAsync(forceRefresh: false, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Lizenzprüfung fehlgeschlagen — nächster Lauf in {Interval}.", Interval);
                }

                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }
}
