/*
 * Holds the outcome of fetching portal compliance settings: a success flag, a message, the
 * snapshot when one was obtained, optional string metadata, and whether the endpoint was
 * reachable.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record PortalComplianceSettingsFetchResult(
    bool Success,
    string Message,
    PortalComplianceSettingsSnapshot? Data,
    IReadOnlyDictionary<string, string>? Metadata = null,
    bool EndpointAvailable = true)
{
    /// <summary>
    /// A success result always carries a non-null snapshot and always marks the endpoint as
    /// available.
    /// </summary>
    public static PortalComplianceSettingsFetchResult Ok(
        string message,
        PortalComplianceSettingsSnapshot data,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(
            Success: true,
            Message: message,
            Data: data,
            Metadata: metadata,
            EndpointAvailable: true);

    /// <summary>
    /// A failure result always has null Data, and EndpointAvailable stays true unless the caller
    /// passes false.
    /// </summary>
    public static PortalComplianceSettingsFetchResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null,
        bool endpointAvailable = true)
        => new(
            Success: false,
            Message: message,
            Data: null,
            Metadata: metadata,
            EndpointAvailable: endpointAvailable);
}
