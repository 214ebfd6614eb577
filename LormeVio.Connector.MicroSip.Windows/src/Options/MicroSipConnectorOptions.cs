/*
 * Every option takes its initial value from a fresh ConnectorSettings instance, so binding the
 * "MicroSipConnector" section replaces only the values whose keys are present, and every other
 * option keeps the settings default. The class holds no logic of its own; the settings store seeds
 * its defaults from these values, so a new settings property that should be configurable at start
 * needs a matching option here with the same name and type.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Options;

/// <summary>
/// Start-up defaults bound from the "MicroSipConnector" section. ConnectorSettingsStore seeds the
/// settings defaults from them, so each option has the name and type of the ConnectorSettings
/// property it seeds (PollInterval seeds PollIntervalSeconds) and that property's default.
/// </summary>
public sealed class MicroSipConnectorOptions
{
    /// <summary>
    /// One shared ConnectorSettings is built when the type is first used. Because it is a static
    /// field, it is initialised before any instance, so every property initialiser below can read
    /// it. Changing a default in ConnectorSettings changes the matching option default too, with no
    /// edit here.
    /// </summary>
    private static readonly ConnectorSettings Defaults = new();

    /// <summary>
    /// A key left out of configuration keeps these defaults, but a key present with an empty value
    /// binds an empty string over them.
    /// </summary>
    public string PortalBaseUrl { get; init; } = Defaults.PortalBaseUrl;
    public string TenantIdentifier { get; init; } = Defaults.TenantIdentifier;
    public string ClientId { get; init; } = Defaults.ClientId;
    /// <summary>
    /// The preferred client and the paths and templates for each client are separate options, so
    /// every client's defaults are kept whichever one is preferred.
    /// </summary>
    public string PreferredCallClient { get; init; } = Defaults.PreferredCallClient;
    public string MicroSipExecutablePath { get; init; } = Defaults.MicroSipExecutablePath;
    public string ThreeCxExecutablePath { get; init; } = Defaults.ThreeCxExecutablePath;
    public string ThreeCxDialUriTemplate { get; init; } = Defaults.ThreeCxDialUriTemplate;
    public string WindowsTapiLineName { get; init; } = Defaults.WindowsTapiLineName;
    public bool AutoStartClient { get; init; } = Defaults.AutoStartClient;
    public bool EmitSampleEventOnStartup { get; init; } = Defaults.EmitSampleEventOnStartup;
    /// <summary>
    /// Here the option is a TimeSpan while the setting is in seconds; TimeSpan.FromSeconds converts
    /// the default, so a default of 5 would become 00:00:05. Configuration must give TimeSpan text
    /// such as "00:00:30", because a bare "30" parses as thirty days.
    /// </summary>
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromSeconds(Defaults.PollIntervalSeconds);
    public string TestPhoneNumber { get; init; } = Defaults.TestPhoneNumber;
    public bool StartMinimized { get; init; } = Defaults.StartMinimized;
    public string MicroSipLanguagePresetId { get; init; } = Defaults.MicroSipLanguagePresetId;
    /// <summary>
    /// Recording, portal forwarding and consent confirmation are independent flags here; nothing in
    /// this class ties them together.
    /// </summary>
    public bool EnableCallRecording { get; init; } = Defaults.EnableCallRecording;
    public bool ForwardCallRecordingsToPortal { get; init; } = Defaults.ForwardCallRecordingsToPortal;
    public bool RecordingConsentConfirmed { get; init; } = Defaults.RecordingConsentConfirmed;
    /// <summary>
    /// Device ids are plain strings; nothing here checks them against the endpoints that are
    /// present.
    /// </summary>
    public string MicroSipAudioRingDeviceId { get; init; } = Defaults.MicroSipAudioRingDeviceId;
    public string MicroSipAudioOutputDeviceId { get; init; } = Defaults.MicroSipAudioOutputDeviceId;
    public string MicroSipAudioInputDeviceId { get; init; } = Defaults.MicroSipAudioInputDeviceId;
    public bool PreferLormeVioWaveMapperDevices { get; init; } = Defaults.PreferLormeVioWaveMapperDevices;
    public bool EnableLormeVioManagedRecording { get; init; } = Defaults.EnableLormeVioManagedRecording;
    public bool EnableCustomRingingSignal { get; init; } = Defaults.EnableCustomRingingSignal;
    public string CustomRingingSignalDeviceId { get; init; } = Defaults.CustomRingingSignalDeviceId;
    /// <summary>
    /// Volume and level-control percentages are plain ints with no range enforced here, so a value
    /// above 100 binds as given.
    /// </summary>
    public int CustomRingingSignalVolumePercent { get; init; } = Defaults.CustomRingingSignalVolumePercent;
    public bool EnableOpticalOnlySignalingOnActiveAudio { get; init; } = Defaults.EnableOpticalOnlySignalingOnActiveAudio;
    /// <summary>
    /// The process names are held as one string, as the setting holds them, not as a list.
    /// </summary>
    public string AcousticSuppressionSourceProcessNames { get; init; } = Defaults.AcousticSuppressionSourceProcessNames;
    public bool EnableActiveLevelControl { get; init; } = Defaults.EnableActiveLevelControl;
    public int ActiveLevelControlTargetPercent { get; init; } = Defaults.ActiveLevelControlTargetPercent;
    public int ActiveLevelControlMaxGainPercent { get; init; } = Defaults.ActiveLevelControlMaxGainPercent;
    public int ActiveLevelControlLimiterPercent { get; init; } = Defaults.ActiveLevelControlLimiterPercent;
    public bool EnableMicrophoneBridge { get; init; } = Defaults.EnableMicrophoneBridge;
    public string MicrophoneBridgeInputDeviceId { get; init; } = Defaults.MicrophoneBridgeInputDeviceId;
    public string MicrophoneBridgeOutputDeviceId { get; init; } = Defaults.MicrophoneBridgeOutputDeviceId;
    public bool EnableAudioWatchdog { get; init; } = Defaults.EnableAudioWatchdog;
    /// <summary>
    /// The watchdog interval is an int of seconds and binds from a plain number, unlike
    /// PollInterval.
    /// </summary>
    public int AudioWatchdogPollIntervalSeconds { get; init; } = Defaults.AudioWatchdogPollIntervalSeconds;
    public bool EnableConsentPromptPlayback { get; init; } = Defaults.EnableConsentPromptPlayback;
    public bool EnableRecordingConsentCheck { get; init; } = Defaults.EnableRecordingConsentCheck;
    /// <summary>
    /// The consent prompt text is seeded from the settings default and can be replaced as a whole
    /// from configuration.
    /// </summary>
    public string RecordingConsentPrompt { get; init; } = Defaults.RecordingConsentPrompt;
    public string CallRecordingDirectory { get; init; } = Defaults.CallRecordingDirectory;
    public string CallRecordingFormat { get; init; } = Defaults.CallRecordingFormat;
    public bool SyncContactsToMicroSip { get; init; } = Defaults.SyncContactsToMicroSip;
    /// <summary>
    /// The sync interval is in minutes; the item limit and query sit beside it as seeded values.
    /// </summary>
    public int ContactSyncIntervalMinutes { get; init; } = Defaults.ContactSyncIntervalMinutes;
    public int ContactSyncMaxItems { get; init; } = Defaults.ContactSyncMaxItems;
    public string ContactSyncQuery { get; init; } = Defaults.ContactSyncQuery;
    public string ContactSyncDirectorySource { get; init; } = Defaults.ContactSyncDirectorySource;
    public bool EnableIncomingCallOverlay { get; init; } = Defaults.EnableIncomingCallOverlay;
    /// <summary>
    /// The overlay duration is an int of seconds.
    /// </summary>
    public int IncomingCallOverlayDurationSeconds { get; init; } = Defaults.IncomingCallOverlayDurationSeconds;
    /// <summary>
    /// SDK path, PAD file, database and credentials for the local CRM are seeded separately from
    /// the web API connection below.
    /// </summary>
    public string ActSdkAssemblyPath { get; init; } = Defaults.ActSdkAssemblyPath;
    public string ActPadFilePath { get; init; } = Defaults.ActPadFilePath;
    public string ActSdkDatabase { get; init; } = Defaults.ActSdkDatabase;
    public string ActSdkUsername { get; init; } = Defaults.ActSdkUsername;
    /// <summary>
    /// Passwords and API keys here are ordinary string options that default to whatever
    /// ConnectorSettings holds.
    /// </summary>
    public string ActSdkPassword { get; init; } = Defaults.ActSdkPassword;
    public string ActSdkPreferredTypeName { get; init; } = Defaults.ActSdkPreferredTypeName;
    public string ActExecutablePath { get; init; } = Defaults.ActExecutablePath;
    public bool AutoStartActOnIncomingCall { get; init; } = Defaults.AutoStartActOnIncomingCall;
    /// <summary>
    /// These four carry the same names as the fields of ActWebApiSettingsUpdateRequest.
    /// </summary>
    public string ActWebApiBaseUrl { get; init; } = Defaults.ActWebApiBaseUrl;
    public string ActWebApiDatabase { get; init; } = Defaults.ActWebApiDatabase;
    public string ActWebApiUsername { get; init; } = Defaults.ActWebApiUsername;
    public string ActWebApiPassword { get; init; } = Defaults.ActWebApiPassword;
    /// <summary>
    /// Outlook and Google each take an endpoint path, a source token and a portal-fallback flag.
    /// </summary>
    public string OutlookDirectoryEndpointPath { get; init; } = Defaults.OutlookDirectoryEndpointPath;
    public string OutlookDirectorySourceToken { get; init; } = Defaults.OutlookDirectorySourceToken;
    public bool OutlookDirectoryUsePortalFallback { get; init; } = Defaults.OutlookDirectoryUsePortalFallback;
    public string GoogleDirectoryEndpointPath { get; init; } = Defaults.GoogleDirectoryEndpointPath;
    public string GoogleDirectorySourceToken { get; init; } = Defaults.GoogleDirectorySourceToken;
    public bool GoogleDirectoryUsePortalFallback { get; init; } = Defaults.GoogleDirectoryUsePortalFallback;
    /// <summary>
    /// History creation for the portal and for the CRM is switched separately.
    /// </summary>
    public bool CreatePortalHistoryEntries { get; init; } = Defaults.CreatePortalHistoryEntries;
    public bool CreateActHistoryEntries { get; init; } = Defaults.CreateActHistoryEntries;
    /// <summary>
    /// History type ids are ints, the same type as ActHistoryTypeOption.Id in the CRM lookup
    /// results.
    /// </summary>
    public int ActHistoryTypeId { get; init; } = Defaults.ActHistoryTypeId;
    public int ActAttemptedHistoryTypeId { get; init; } = Defaults.ActAttemptedHistoryTypeId;
    public int ActTranscriptHistoryTypeId { get; init; } = Defaults.ActTranscriptHistoryTypeId;
    public bool EnableRecordingTranscription { get; init; } = Defaults.EnableRecordingTranscription;
    /// <summary>
    /// The transcription mode is a string; the upload endpoint, header name and key are kept
    /// alongside it.
    /// </summary>
    public string RecordingTranscriptionMode { get; init; } = Defaults.RecordingTranscriptionMode;
    public string TranscriptionUploadEndpointUrl { get; init; } = Defaults.TranscriptionUploadEndpointUrl;
    public string TranscriptionUploadApiKeyHeaderName { get; init; } = Defaults.TranscriptionUploadApiKeyHeaderName;
    public string TranscriptionUploadApiKey { get; init; } = Defaults.TranscriptionUploadApiKey;
    /// <summary>
    /// An int count of extra transcription minutes per day.
    /// </summary>
    public int TranscriptionExtraMinutesPerDay { get; init; } = Defaults.TranscriptionExtraMinutesPerDay;
    /// <summary>
    /// The base URL and model names also appear in AiSettingsStatusSnapshot, but the key itself is
    /// held only here; the snapshot shows just whether one is set.
    /// </summary>
    public string MistralBaseUrl { get; init; } = Defaults.MistralBaseUrl;
    public string MistralApiKey { get; init; } = Defaults.MistralApiKey;
    public string MistralTranscriptionModel { get; init; } = Defaults.MistralTranscriptionModel;
    public string MistralTextModel { get; init; } = Defaults.MistralTextModel;
    public string MistralLanguage { get; init; } = Defaults.MistralLanguage;
    /// <summary>
    /// Summary and smoothing each pair an on/off flag with its own prompt text.
    /// </summary>
    public bool MistralCreateSummary { get; init; } = Defaults.MistralCreateSummary;
    public string MistralSummaryPrompt { get; init; } = Defaults.MistralSummaryPrompt;
    public bool MistralSmoothTranscript { get; init; } = Defaults.MistralSmoothTranscript;
    public string MistralSmoothingPrompt { get; init; } = Defaults.MistralSmoothingPrompt;
}
