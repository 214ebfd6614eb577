/*
 * Resolves connector services from the container, then awaits in turn a settings read, a contact
 * directory read, an audio level-control sync fed by those settings, and an offline license
 * evaluation.
 */
using System;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.License;
using Microsoft.Extensions.DependencyInjection;
using LormeVio.Connector.MicroSip.Windows.Models;
using System.Threading;
using System.Threading.Tasks;

namespace LormeVio.Connector.MicroSip.Windows.Startup;

public static class ConnectorInitializationExtensions
{
    /// <summary>
    /// Steps run strictly one after another; if any awaited call throws or is cancelled, the later
    /// steps do not run.
    /// </summary>
    public static async Task PrimeConnectorStateAsync(
        this IServiceProvider serviceProvider,
        CancellationToken cancellationToken)
    {
        var settingsStore = serviceProvider.GetRequiredService<IConnectorSettingsStore>();
        var localContactStore = serviceProvider.GetRequiredService<ILocalContactDirectoryStore>();
        var virtualAudioAdapterService = serviceProvider.GetRequiredService<IVirtualAudioAdapterService>();
        var currentSettings = await settingsStore.GetAsync(cancellationToken);
        // Awaited only for its effect; the returned value is not kept.
        await localContactStore.GetAsync(cancellationToken);
        // Uses the settings read above, so it must stay after that read.
        await virtualAudioAdapterService.SyncLevelControlSettingsAsync(currentSettings, cancellationToken);
        var licenseStateService = serviceProvider.GetRequiredService<ILicenseStateService>();
        await licenseStateService.EvaluateOfflineAsync(cancellationToken);
    }
}
