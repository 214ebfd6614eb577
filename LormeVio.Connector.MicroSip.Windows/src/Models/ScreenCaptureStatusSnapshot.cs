/*
 * Immutable record carrying one point-in-time reading of screen-capture settings, recording
 * progress and stored file counts.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record ScreenCaptureStatusSnapshot(
    string BaseDirectory,
    int RetentionDays,
    bool UploadTargetConfigured,
    bool RecordingActive,
    string ActiveRecordingFileName,
    int RecordingElapsedSeconds,
    int ScreenshotCount,
    int RecordingCount);
