/*
 * Models a MicroSIP update check: version info describes the latest release and its download, and
 * the result record is built through three factories that set Success and UpdateAvailable
 * together.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MicroSipVersionInfo
{
    public string LatestVersion { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public string? DownloadSha256 { get; init; }
    public long? DownloadSize { get; init; }
    public string? ReleaseNotes { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }
}

public sealed record MicroSipUpdateCheckResult(
    bool Success,
    bool UpdateAvailable,
    string Message,
    string? InstalledVersion,
    MicroSipVersionInfo? VersionInfo)
{
    /// <summary>
    /// Builds a success with an update; a null installed version shows as "unbekannt" in the German
    /// message, so latest 3.21 with null gives "... 3.21 verfügbar (installiert: unbekannt).".
    /// </summary>
    public static MicroSipUpdateCheckResult Available(string? installedVersion, MicroSipVersionInfo info) =>
        new(Success: true, UpdateAvailable: true,
            Message: $"Neue MicroSIP-Version {info.LatestVersion} verfügbar (installiert: {installedVersion ?? "unbekannt"}).",
            InstalledVersion: installedVersion,
            VersionInfo: info);

    /// <summary>
    /// VersionInfo is null here, so callers must check UpdateAvailable before reading it.
    /// </summary>
    public static MicroSipUpdateCheckResult UpToDate(string? installedVersion) =>
        new(Success: true, UpdateAvailable: false,
            Message: "MicroSIP ist aktuell.",
            InstalledVersion: installedVersion,
            VersionInfo: null);

    /// <summary>
    /// Failure clears both version fields, so only Message carries information.
    /// </summary>
    public static MicroSipUpdateCheckResult Fail(string message) =>
        new(Success: false, UpdateAvailable: false, Message: message, InstalledVersion: null, VersionInfo: null);
}
