/*
 * Persists ConnectorSettings at SettingsFilePath; SaveAsync returns a ConnectorSettings, so
 * callers should continue with the returned instance.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorSettingsStore
{
    string SettingsFilePath { get; }

    Task<ConnectorSettings> GetAsync(CancellationToken cancellationToken);

    Task<ConnectorSettings> SaveAsync(ConnectorSettings settings, CancellationToken cancellationToken);

    void ApplyAutoStartPreference(bool runOnStartup);
}
