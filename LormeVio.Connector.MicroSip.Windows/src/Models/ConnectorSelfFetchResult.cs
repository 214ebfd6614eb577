/*
 * Result of fetching the connector's own key details. Ok sets all three flags to true. Fail never
 * carries data, and both endpointAvailable and keyValid default to true.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record ConnectorSelfFetchResult(
    bool Success,
    bool EndpointAvailable,
    bool KeyValid,
    string Message,
    ConnectorSelfResponse? Data,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    /// <summary>
    /// When Data is null, as after every Fail, this returns a new ConnectorPermissions, so only the
    /// class defaults apply.
    /// </summary>
    public ConnectorPermissions Permissions => Data?.Permissions ?? new();

    public static ConnectorSelfFetchResult Ok(
        string message,
        ConnectorSelfResponse data,
        IReadOnlyDictionary<string, string>? metadata = null) =>
        new(true, true, true, message, data, metadata);

    public static ConnectorSelfFetchResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null,
        bool endpointAvailable = true,
        bool keyValid = true) =>
        new(false, endpointAvailable, keyValid, message, null, metadata);
}
