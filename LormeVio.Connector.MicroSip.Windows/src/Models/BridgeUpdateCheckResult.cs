namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// One check of the portal's version feed against the running bridge version. VersionInfo is the
/// feed's answer, also when no update is offered (it may still carry a revoke advisory).
/// </summary>
public sealed record BridgeUpdateCheckResult(
    bool Success,
    bool UpdateAvailable,
    string Message,
    string CurrentVersion,
    BridgeVersionInfo? VersionInfo);

/// <summary>
/// Download progress; TotalBytes is null when neither the feed nor the server names the size.
/// </summary>
public sealed record UpdateDownloadProgress(long BytesReceived, long? TotalBytes);

/// <summary>
/// The bridge's state as the last update check left it: Unknown before a successful check,
/// Revoked when the feed withdrew the running version, UpdateRequired for a mandatory update.
/// </summary>
public enum BridgeOperationalState
{
    Unknown,
    Current,
    UpdateAvailable,
    UpdateRequired,
    Revoked
}
