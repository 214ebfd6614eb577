using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Keeps the managed MicroSIP configuration in place: writes the connector's settings (accounts,
/// devices, managed recording, own update check off, the hook commands with the connector's
/// current address) into microsip.ini shortly after startup and then periodically, while MicroSIP
/// is installed and not being maintained.
/// </summary>
public sealed class MicroSipManagedEnforcementHostedService(
    IMicroSipConfigurationService configurationService,
    IConnectorSettingsStore settingsStore,
    IConnectorRuntimeState runtimeState,
    ILogger<MicroSipManagedEnforcementHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var settings = await settingsStore.GetAsync(stoppingToken);
                    if (!runtimeState.IsMicroSipMaintenance && File.Exists(settings.MicroSipExecutablePath))
                    {
                        var result = await configurationService.ApplyCurrentSettingsAsync(stoppingToken);
                        if (!result.Success)
                        {
                            logger.LogWarning("MicroSIP-Konfiguration nicht durchgesetzt: {Message}", result.Message);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "MicroSIP-Konfiguration durchsetzen fehlgeschlagen — nächster Lauf in {Interval}.", Interval);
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
