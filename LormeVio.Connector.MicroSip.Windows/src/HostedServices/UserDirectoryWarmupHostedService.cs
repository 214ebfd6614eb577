using LormeVio.Connector.MicroSip.Windows.Services.UserDirectory;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Fills the user directory cache of every target once at start, so the first assignment dialog
/// does not wait for the portal or the CRM.
/// </summary>
public sealed class UserDirectoryWarmupHostedService(
    UserDirectoryRouter userDirectoryRouter,
    ILogger<UserDirectoryWarmupHostedService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await userDirectoryRouter.PrefetchAllAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "User-Verzeichnisse konnten beim Start nicht vorgeladen werden.");
        }
    }
}
