namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Ein gefundenes Zielverzeichnis für das ACT!-Plugin.
/// </summary>
public sealed record ActPluginInstallationTarget(
    string ProductName,
    string InstallRoot,
    string PluginDirectory,
    string Source);
