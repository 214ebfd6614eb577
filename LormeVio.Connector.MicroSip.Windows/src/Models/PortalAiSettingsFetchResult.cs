/*
 * Result of fetching AI settings from a portal: a success flag, whether the endpoint was
 * reachable, a message, optional settings data and optional string metadata, built through two
 * factories.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record PortalAiSettingsFetchResult(
    bool Success,
    bool EndpointAvailable,
    string Message,
    PortalAiSettingsSnapshot? Data,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    /// <summary>
    /// A success always reports the endpoint as available and carries non-null data.
    /// </summary>
    public static PortalAiSettingsFetchResult Ok(string message, PortalAiSettingsSnapshot data, IReadOnlyDictionary<string, string>? metadata = null)
        => new(Success: true, EndpointAvailable: true, message, data, metadata);

    /// <summary>
    /// Data is always null here, and the endpoint counts as available unless the caller passes
    /// false.
    /// </summary>
    public static PortalAiSettingsFetchResult Fail(string message, IReadOnlyDictionary<string, string>? metadata = null, bool endpointAvailable = true)
        => new(Success: false, EndpointAvailable: endpointAvailable, message, Data: null, metadata);
}
