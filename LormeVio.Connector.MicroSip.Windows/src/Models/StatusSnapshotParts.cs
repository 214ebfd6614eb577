namespace LormeVio.Connector.MicroSip.Windows.Models;

// Parts of ConnectorStatusSnapshot, each filled by the service it reports on.

/// <summary>
/// The AI settings in force (from the portal or the local settings, as Source says), without the
/// key itself: only whether one is set and when it expires.
/// </summary>
public sealed class AiSettingsStatusSnapshot
{
    public string Source { get; init; } = string.Empty;

    public string? StatusMessage { get; init; }

    public bool EnableRecordingTranscription { get; init; }

    public string MistralBaseUrl { get; init; } = string.Empty;

    public bool MistralApiKeyConfigured { get; init; }

    public DateTimeOffset? MistralApiKeyExpiresAt { get; init; }

    public string MistralTranscriptionModel { get; init; } = string.Empty;

    public string MistralTextModel { get; init; } = string.Empty;
}

/// <summary>
/// What the audio automation reports: the ringing signal as the settings and the last softphone hook
/// decide it, and the LormeVioWaveMapper devices that got the level control. Off Windows Available is
/// false and nothing is played, but the decisions are still made and shown.
/// </summary>
public sealed class AudioAutomationStatusSnapshot
{
    public bool Available { get; init; }

    public string Message { get; init; } = string.Empty;

    public bool CustomRingingSignalEnabled { get; init; }

    public bool RingingSignalActive { get; init; }

    public string RingingSignalPattern { get; init; } = string.Empty;

    public int RingingSignalVolumePercent { get; init; }

    public string RingingSignalDevice { get; init; } = string.Empty;

    public string? LastHookEvent { get; init; }

    public DateTimeOffset? LastHookAt { get; init; }

    public bool ActiveLevelControlEnabled { get; init; }

    public IReadOnlyList<string> LevelControlDevices { get; init; } = [];

    /// <summary>
    /// The last playback or speech outcome; null until something was played.
    /// </summary>
    public ConnectorActionResult? LastAction { get; init; }
}

/// <summary>
/// The audio watchdog's last check: the default devices by role and the chosen devices (as
/// "setting: id") that no active endpoint has.
/// </summary>
public sealed class AudioWatchdogStatusSnapshot
{
    public bool Enabled { get; init; }

    public bool Available { get; init; }

    public string Message { get; init; } = string.Empty;

    public DateTimeOffset? LastCheckAt { get; init; }

    public IReadOnlyDictionary<string, string> DefaultDevices { get; init; } = new Dictionary<string, string>();

    public IReadOnlyList<string> MissingDevices { get; init; } = [];
}
