/*
 * Plain data shapes for screen capture, covering capture targets, screenshot and annotated-image
 * requests, and result, file-listing and rename records, none with behaviour of its own.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record ScreenCaptureTarget(
    string Id,
    ScreenCaptureTargetKind Kind,
    string DisplayName,
    int X,
    int Y,
    int Width,
    int Height,
    bool IsPrimary);

public sealed class ScreenshotRequest
{
    /// <summary>
    /// A request that never sets Mode still carries "full-desktop", while the target and region
    /// fields below stay null unless assigned.
    /// </summary>
    public string Mode { get; set; } = "full-desktop";
    public string? TargetId { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
}

public sealed class AnnotatedImageRequest
{
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string ImageBase64 { get; set; } = string.Empty;
}

public sealed record ScreenshotResult(
    bool Success,
    string Message,
    string FileName,
    string RelativePath,
    int Width,
    int Height,
    long SizeBytes,
    DateTimeOffset CapturedAt);

public sealed record ScreenCaptureFileInfo(
    string FileName,
    string Kind,
    long SizeBytes,
    DateTimeOffset CreatedAt,
    bool UploadedRemotely,
    DateTimeOffset? UploadedAt,
    string AnalysisText);

public sealed record ScreenCaptureRenameResult(
    bool Success,
    string Message,
    string FileName);
