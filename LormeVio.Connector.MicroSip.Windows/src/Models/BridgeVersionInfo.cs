/*
 * Holds the bridge's update data (the latest version, where to download it, integrity hashes,
 * release channel and mandatory status) as init-only properties, with an optional revocation
 * advisory nested inside.
 */
using System.Text.Json.Serialization;

namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Version and update information for the bridge.
/// </summary>
public sealed class BridgeVersionInfo
{
    /// <summary>
    /// Starts as an empty string rather than null, so it can be read without a null check when no
    /// value is set.
    /// </summary>
    public string LatestVersion { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string? ReleaseNotes { get; init; }
    public bool Mandatory { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }

    public string? DownloadSha256 { get; init; }
    public long? DownloadSize { get; init; }
    public string? SbomUrl { get; init; }
    public string? SbomSha256 { get; init; }
    public string? ReleaseNotesUrl { get; init; }
    public string? Channel { get; init; }
    public string? MandatoryReason { get; init; }
    public string? CurrentVersionStatus { get; init; }
    /// <summary>
    /// Stays null unless revocation details are supplied.
    /// </summary>
    public RevokeAdvisory? RevokeAdvisory { get; init; }
}

/// <summary>
/// Details about a revoked release (revokedAt/reason/supersededBy).
/// </summary>
public sealed class RevokeAdvisory
{
    public DateTimeOffset? RevokedAt { get; init; }
    public string? Reason { get; init; }
    public string? SupersededBy { get; init; }
}
