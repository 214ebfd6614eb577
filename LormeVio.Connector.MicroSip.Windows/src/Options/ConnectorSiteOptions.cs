namespace LormeVio.Connector.MicroSip.Windows.Options;

/// <summary>
/// Bound from the "ConnectorSite" section. A blank SettingsFilePath means the default settings
/// file in the bridge data folder; Url is the configured address of the local site.
/// </summary>
public sealed class ConnectorSiteOptions
{
    public string? Url { get; init; }

    public string? SettingsFilePath { get; init; }
}
