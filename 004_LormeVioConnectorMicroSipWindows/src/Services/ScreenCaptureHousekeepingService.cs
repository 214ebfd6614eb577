using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed record ScreenCaptureDeletedFile(string FileName, string Kind, DateTimeOffset DeletedAt);

/// <summary>
/// Records the retention setting, the time of the last cleanup run and the files it deleted.
/// </summary>
public sealed record ScreenCaptureRetentionMarker(
    int RetentionDays,
    DateTimeOffset LastRunAt,
    List<ScreenCaptureDeletedFile> DeletedFiles);

/// <summary>
/// Ran is false when cleanup was skipped; DeletedCount is then expected to be zero.
/// </summary>
public sealed record ScreenCaptureCleanupResult(bool Ran, int DeletedCount, int RetentionDays);
