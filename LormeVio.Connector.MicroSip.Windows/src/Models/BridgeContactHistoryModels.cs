using LormeVio.Contracts.Activities;

namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// The contact whose call history the bridge should fetch, by id or by phone number.
/// </summary>
public sealed class BridgeContactHistoryRequest
{
    public string? ContactId { get; init; }
    public string? PhoneNumber { get; init; }
}

/// <summary>
/// Entries is never null when built through Ok or Fail.
/// </summary>
public sealed record BridgeContactHistoryFetchResult(
    bool Success,
    string Message,
    IReadOnlyCollection<CreateContactHistoryResponse> Entries,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public static BridgeContactHistoryFetchResult Ok(
        string message,
        IReadOnlyCollection<CreateContactHistoryResponse> entries,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(true, message, entries, metadata);

    public static BridgeContactHistoryFetchResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(false, message, Array.Empty<CreateContactHistoryResponse>(), metadata);
}
