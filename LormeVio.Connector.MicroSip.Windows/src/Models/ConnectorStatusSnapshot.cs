/*
 * Immutable, init-only snapshot of the connector's state gathered into one object. It holds the
 * settings and where they are stored, the readiness of the chosen desktop call client, MicroSIP
 * executable and configuration checks, and local contacts. It also carries the worker heartbeat
 * and the latest outcome of each probe or action as a ConnectorActionResult. Callers build it with
 * an object initializer that must set Settings and SettingsFilePath, because both are required;
 * any other member left out keeps its default.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class ConnectorStatusSnapshot
{
    /// <summary>
    /// The kind defaults to the MicroSIP constant, and the display name below defaults to
    /// ToDisplayName of that same constant, "MicroSIP". Nothing ties the two together, so setting
    /// only the kind leaves the MicroSIP display name in place.
    /// </summary>
    public string SelectedCallClientKind { get; init; } = DesktopCallClientKinds.MicroSip;

    public string SelectedCallClientDisplayName { get; init; } = DesktopCallClientKinds.ToDisplayName(DesktopCallClientKinds.MicroSip);

    public required ConnectorSettings Settings { get; init; }

    public required string SettingsFilePath { get; init; }

    public bool SelectedCallClientReady { get; init; }

    public bool SelectedCallClientRunning { get; init; }

    public bool SelectedCallClientExecutableExists { get; init; }

    public int AvailableTapiLineCount { get; init; }

    public bool MicroSipExecutableExists { get; init; }

    public bool MicroSipRunning { get; init; }

    public string? MicroSipConfigurationPath { get; init; }

    public bool MicroSipConfigurationExists { get; init; }

    public string? LocalContactsFilePath { get; init; }

    public int LocalContactsCount { get; init; }

    public DateTimeOffset? LastWorkerHeartbeatAt { get; init; }

    /// <summary>
    /// Each ConnectorActionResult from here down stays null unless whoever builds the snapshot
    /// supplies one.
    /// </summary>
    public ConnectorActionResult? LastPortalProbe { get; init; }

    public ConnectorActionResult? LastActFrameworkProbe { get; init; }

    public ConnectorActionResult? ActLocalInstallationProbe { get; init; }

    public ConnectorActionResult? LastActWebProbe { get; init; }

    public ConnectorActionResult? LastActHistoryWrite { get; init; }

    public ConnectorActionResult? LastMicroSipAction { get; init; }

    public ConnectorActionResult? LastPortalPublish { get; init; }

    public ConnectorActionResult? LastRecordingUpload { get; init; }

    public ConnectorActionResult? LastContactSync { get; init; }

    public ConnectorActionResult? LastActPluginInstall { get; init; }

    public ConnectorActionResult? ActPluginProbe { get; init; }

    public string? ActPluginVersion { get; init; }

    public string? ActPluginDirectory { get; init; }

    public ConnectorActionResult? LastMistralProbe { get; init; }

    public AiSettingsStatusSnapshot? AiSettings { get; init; }

    public ResolvedComplianceSettings? ComplianceSettings { get; init; }

    public TranscriptionQuotaStatus? TranscriptionQuotaStatus { get; init; }

    public AudioAutomationStatusSnapshot? AudioAutomationStatus { get; init; }

    public AudioWatchdogStatusSnapshot? AudioWatchdogStatus { get; init; }

    public VirtualAudioAdapterStatusSnapshot? VirtualAudioAdapterStatus { get; init; }
}
