/*
 * Holds the connector's whole configuration as an immutable record. Every property is init-only
 * and backed by a private field whose initializer supplies the default, so an object initializer
 * or a `with` expression keeps the default for any property it does not name. The settings cover
 * the portal connection, the call client and SIP account, audio devices and recording, contact
 * sync and directory sources, transcription and summaries, screen capture, offers, sync status,
 * and update behaviour. Only a few members hold logic: static normalizers that map legacy tenant
 * and client-id values to current defaults, a per-source contact-sync limit with a global
 * fallback, and a dial pipeline in which ApplyDialRules can rewrite international numbers to
 * national form and then always passes the result to ApplyDialOutPrefix. No init accessor
 * validates, trims or clamps anything, so each value is stored exactly as assigned.
 */
using System.Linq;

namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// As a record, it compares by value over all backing fields, and `with` makes a shallow copy.
/// Copies therefore share the same list, collection and WizardState instances, and two instances
/// whose lists have equal contents but are different objects are not equal.
/// </summary>
public sealed record ConnectorSettings
{
    /// <summary>
    /// NormalizeTenantIdentifier substitutes this value for the legacy identifier. It is not the
    /// initial value of TenantIdentifier, which starts empty.
    /// </summary>
    public const string DefaultTenantIdentifier = "GALSAZA";
    /// <summary>
    /// Compared case-insensitively after trimming, so " Default " also counts as this legacy value
    /// and is replaced.
    /// </summary>
    public const string LegacyDefaultTenantIdentifier = "default";
    public const string DefaultApiKeyHeaderName = "X-Connector-ApiKey";
    /// <summary>
    /// NormalizeClientId treats this stored value like a blank one and replaces it with the
    /// machine-derived id. A stored "MICROSIP-AGENT" therefore becomes the machine name.
    /// </summary>
    public const string LegacyDefaultClientId = "microsip-agent";
    /// <summary>
    /// Returned by ResolveDefaultClientId only when the machine name is null, empty or whitespace
    /// after trimming.
    /// </summary>
    public const string DefaultClientIdFallback = "LormeVio-Client";

    /// <summary>
    /// Builds the default client id from Environment.MachineName with surrounding whitespace
    /// trimmed, so a host named "PC-01" yields "PC-01". The `_clientId` field initializer and
    /// NormalizeClientId both call it, so every new instance reads the machine name at
    /// construction.
    /// </summary>
    public static string ResolveDefaultClientId()
    {
        var machineName = Environment.MachineName?.Trim();
        return string.IsNullOrWhiteSpace(machineName)
            ? DefaultClientIdFallback
            : machineName;
    }
    /// <summary>
    /// The default assumes the standard 64-bit Program Files install location. No existence check
    /// happens here, so a missing file shows up only where the path is used.
    /// </summary>
    public const string DefaultMicroSipExecutablePath = @"C:\Program Files\MicroSIP\microsip.exe";
    /// <summary>
    /// Initial value of RecordingConsentPrompt. The prompt is only stored here; whether it is
    /// spoken depends on EnableConsentPromptPlayback and EnableRecordingConsentCheck, both of which
    /// default to false.
    /// </summary>
    public const string DefaultRecordingConsentPrompt = "Dieses Gespräch soll zu Dokumentationszwecken aufgezeichnet werden. Stimmen alle Gesprächsteilnehmer der Aufzeichnung zu? Bitte antworten Sie mit Ja oder Nein.";
    /// <summary>
    /// A single comma-separated string with no spaces. This type never splits it, and
    /// AcousticSuppressionSourceProcessNames starts with this value.
    /// </summary>
    public const string DefaultAcousticSuppressionSourceProcessNames = @"teams,ms-teams,msteams,msedgewebview2";
    /// <summary>
    /// Both OutlookDirectoryEndpointPath and GoogleDirectoryEndpointPath default to this one path.
    /// The two sources differ only by their source tokens and fallback flags.
    /// </summary>
    public const string DefaultCloudDirectoryEndpointPath = "/integrations/v1/contacts/directory";
    /// <summary>
    /// The contact-sync limit switch uses the literal "outlook" rather than
    /// OutlookDirectorySourceToken. Changing this token therefore does not change which per-source
    /// limit ResolveContactSyncMaxItems picks.
    /// </summary>
    public const string DefaultOutlookDirectorySourceToken = "outlook";
    /// <summary>
    /// As with the Outlook token, ResolveContactSyncMaxItems matches the literal "google" and does
    /// not read GoogleDirectorySourceToken.
    /// </summary>
    public const string DefaultGoogleDirectorySourceToken = "google";

    /// <summary>
    /// Placeholder base address. It is stored as given, with no trailing-slash normalization or URI
    /// validation.
    /// </summary>
    private string _portalBaseUrl = "https://portal.example";

    public string PortalBaseUrl
    {
        get => _portalBaseUrl;
        init => _portalBaseUrl = value;
    }

    /// <summary>
    /// Starts empty. The init accessor does not call NormalizeTenantIdentifier, so a loaded legacy
    /// value stays legacy unless the caller normalizes it first.
    /// </summary>
    private string _tenantIdentifier = string.Empty;

    public string TenantIdentifier
    {
        get => _tenantIdentifier;
        init => _tenantIdentifier = value;
    }
    /// <summary>
    /// Runs ResolveDefaultClientId once per instance. A `with` copy keeps the source's value
    /// instead of reading the machine name again.
    /// </summary>
    private string _clientId = ResolveDefaultClientId();

    public string ClientId
    {
        get => _clientId;
        init => _clientId = value;
    }

    /// <summary>
    /// A free-form string, not an enum. Any value is accepted here, and interpreting "microsip" or
    /// other client names happens outside this type.
    /// </summary>
    private string _preferredCallClient = "microsip";

    public string PreferredCallClient
    {
        get => _preferredCallClient;
        init => _preferredCallClient = value;
    }

    private string _microSipExecutablePath = DefaultMicroSipExecutablePath;

    public string MicroSipExecutablePath
    {
        get => _microSipExecutablePath;
        init => _microSipExecutablePath = value;
    }

    /// <summary>
    /// The 3CX-related fields start empty. Only the dial URI template carries a default.
    /// </summary>
    private string _threeCxExecutablePath = string.Empty;

    public string ThreeCxExecutablePath
    {
        get => _threeCxExecutablePath;
        init => _threeCxExecutablePath = value;
    }

    /// <summary>
    /// The "{number}" token stays literal text in this type. Nothing here replaces it with the
    /// dialled number.
    /// </summary>
    private string _threeCxDialUriTemplate = "callto:{number}";

    public string ThreeCxDialUriTemplate
    {
        get => _threeCxDialUriTemplate;
        init => _threeCxDialUriTemplate = value;
    }

    private string _windowsTapiLineName = string.Empty;

    public string WindowsTapiLineName
    {
        get => _windowsTapiLineName;
        init => _windowsTapiLineName = value;
    }

    private bool _autoStartClient;

    public bool AutoStartClient
    {
        get => _autoStartClient;
        init => _autoStartClient = value;
    }

    private bool _emitSampleEventOnStartup;

    public bool EmitSampleEventOnStartup
    {
        get => _emitSampleEventOnStartup;
        init => _emitSampleEventOnStartup = value;
    }

    /// <summary>
    /// Stored without bounds checking, so zero or negative values reach whatever consumes them
    /// unchanged.
    /// </summary>
    private int _pollIntervalSeconds = 10;

    public int PollIntervalSeconds
    {
        get => _pollIntervalSeconds;
        init => _pollIntervalSeconds = value;
    }

    /// <summary>
    /// Used together with ApiKey. Both default to non-empty values, so a fresh instance already
    /// sends a header name and a placeholder key.
    /// </summary>
    private string _apiKeyHeaderName = DefaultApiKeyHeaderName;

    public string ApiKeyHeaderName
    {
        get => _apiKeyHeaderName;
        init => _apiKeyHeaderName = value;
    }

    private string _apiKey = "change-me";

    public string ApiKey
    {
        get => _apiKey;
        init => _apiKey = value;
    }

    private string _testPhoneNumber = string.Empty;

    public string TestPhoneNumber
    {
        get => _testPhoneNumber;
        init => _testPhoneNumber = value;
    }

    private string _masterBypassToken = string.Empty;

    public string MasterBypassToken
    {
        get => _masterBypassToken;
        init => _masterBypassToken = value;
    }

    /// <summary>
    /// Each new instance gets its own list from this collection expression, but a `with` copy
    /// shares it. Consumers see it only through IReadOnlyList.
    /// </summary>
    private IReadOnlyList<string> _historySubjectPresets =
    [
        "Telefonat erfolgt",
        "Anruf versucht",
        "Rückfrage offen",
        "Termin abgestimmt",
        "Angebot besprochen",
        "Auftrag bestätigt",
        "Reklamation",
    ];

    public IReadOnlyList<string> HistorySubjectPresets
    {
        get => _historySubjectPresets;
        init => _historySubjectPresets = value;
    }

    /// <summary>
    /// Follow-up presets are kept separate from the history presets, although both hold German
    /// subject lines and are replaced as a whole through init.
    /// </summary>
    private IReadOnlyList<string> _followUpSubjectPresets =
    [
        "Wiedervorlage",
        "Rückruf",
        "Termin vereinbaren",
        "Angebot nachfassen",
        "Unterlagen senden",
        "Rechnungs-Prüfung",
        "Reklamation klären",
    ];

    public IReadOnlyList<string> FollowUpSubjectPresets
    {
        get => _followUpSubjectPresets;
        init => _followUpSubjectPresets = value;
    }

    private bool _startMinimized = false;

    public bool StartMinimized
    {
        get => _startMinimized;
        init => _startMinimized = value;
    }

    /// <summary>
    /// Preset id kept as a string; matching it to an actual language preset happens elsewhere.
    /// </summary>
    private string _microSipLanguagePresetId = "german";

    public string MicroSipLanguagePresetId
    {
        get => _microSipLanguagePresetId;
        init => _microSipLanguagePresetId = value;
    }

    /// <summary>
    /// Empty means no active profile is selected. Nothing here checks that a non-empty id exists in
    /// MicroSipProfiles.
    /// </summary>
    private string _activeMicroSipProfileId = string.Empty;

    public string ActiveMicroSipProfileId
    {
        get => _activeMicroSipProfileId;
        init => _activeMicroSipProfileId = value;
    }

    /// <summary>
    /// Starts as the shared empty array, so an unconfigured instance enumerates zero profiles
    /// rather than null.
    /// </summary>
    private IReadOnlyCollection<MicroSipProfileSettings> _microSipProfiles =
        Array.Empty<MicroSipProfileSettings>();

    public IReadOnlyCollection<MicroSipProfileSettings> MicroSipProfiles
    {
        get => _microSipProfiles;
        init => _microSipProfiles = value;
    }

    /// <summary>
    /// Every SIP account field starts empty, so a fresh instance carries no usable registration
    /// until provisioning or the wizard fills these in.
    /// </summary>
    private string _sipProvider = string.Empty;

    public string SipProvider
    {
        get => _sipProvider;
        init => _sipProvider = value;
    }

    private string _sipProviderPresetId = string.Empty;

    public string SipProviderPresetId
    {
        get => _sipProviderPresetId;
        init => _sipProviderPresetId = value;
    }

    private string _sipServer = string.Empty;

    public string SipServer
    {
        get => _sipServer;
        init => _sipServer = value;
    }

    private string _sipDomain = string.Empty;

    public string SipDomain
    {
        get => _sipDomain;
        init => _sipDomain = value;
    }

    private string _sipUsername = string.Empty;

    public string SipUsername
    {
        get => _sipUsername;
        init => _sipUsername = value;
    }

    private string _sipAuthId = string.Empty;

    public string SipAuthId
    {
        get => _sipAuthId;
        init => _sipAuthId = value;
    }

    /// <summary>
    /// Held as a plain string like the other credentials in this record. Record value equality and
    /// the compiler-generated ToString include it.
    /// </summary>
    private string _sipPassword = string.Empty;

    public string SipPassword
    {
        get => _sipPassword;
        init => _sipPassword = value;
    }

    private string _sipDisplayName = string.Empty;

    public string SipDisplayName
    {
        get => _sipDisplayName;
        init => _sipDisplayName = value;
    }

    private string _sipProxy = string.Empty;

    public string SipProxy
    {
        get => _sipProxy;
        init => _sipProxy = value;
    }

    private string _sipTransport = string.Empty;

    public string SipTransport
    {
        get => _sipTransport;
        init => _sipTransport = value;
    }

    private string _sipVoicemailNumber = string.Empty;

    public string SipVoicemailNumber
    {
        get => _sipVoicemailNumber;
        init => _sipVoicemailNumber = value;
    }

    /// <summary>
    /// Recording is on by default, while forwarding to the portal and confirmed consent are off. A
    /// fresh instance may record locally but sends nothing to the portal.
    /// </summary>
    private bool _enableCallRecording = true;

    public bool EnableCallRecording
    {
        get => _enableCallRecording;
        init => _enableCallRecording = value;
    }

    private bool _forwardCallRecordingsToPortal = false;

    public bool ForwardCallRecordingsToPortal
    {
        get => _forwardCallRecordingsToPortal;
        init => _forwardCallRecordingsToPortal = value;
    }

    private bool _recordingConsentConfirmed = false;

    public bool RecordingConsentConfirmed
    {
        get => _recordingConsentConfirmed;
        init => _recordingConsentConfirmed = value;
    }

    private string _microSipAudioRingDeviceId = string.Empty;

    public string MicroSipAudioRingDeviceId
    {
        get => _microSipAudioRingDeviceId;
        init => _microSipAudioRingDeviceId = value;
    }

    private string _microSipAudioOutputDeviceId = string.Empty;

    public string MicroSipAudioOutputDeviceId
    {
        get => _microSipAudioOutputDeviceId;
        init => _microSipAudioOutputDeviceId = value;
    }

    private string _microSipAudioInputDeviceId = string.Empty;

    public string MicroSipAudioInputDeviceId
    {
        get => _microSipAudioInputDeviceId;
        init => _microSipAudioInputDeviceId = value;
    }

    /// <summary>
    /// Defaults to false, so device ids are used as configured unless this preference is switched
    /// on.
    /// </summary>
    private bool _preferLormeVioWaveMapperDevices;

    public bool PreferLormeVioWaveMapperDevices
    {
        get => _preferLormeVioWaveMapperDevices;
        init => _preferLormeVioWaveMapperDevices = value;
    }

    /// <summary>
    /// On by default, alongside EnableCallRecording.
    /// </summary>
    private bool _enableLormeVioManagedRecording = true;

    public bool EnableLormeVioManagedRecording
    {
        get => _enableLormeVioManagedRecording;
        init => _enableLormeVioManagedRecording = value;
    }

    private bool _enableCustomRingingSignal = false;

    public bool EnableCustomRingingSignal
    {
        get => _enableCustomRingingSignal;
        init => _enableCustomRingingSignal = value;
    }

    private string _customRingingSignalDeviceId = string.Empty;

    public string CustomRingingSignalDeviceId
    {
        get => _customRingingSignalDeviceId;
        init => _customRingingSignalDeviceId = value;
    }

    /// <summary>
    /// A percentage stored with no clamp to the 0–100 range.
    /// </summary>
    private int _customRingingSignalVolumePercent = 75;

    public int CustomRingingSignalVolumePercent
    {
        get => _customRingingSignalVolumePercent;
        init => _customRingingSignalVolumePercent = value;
    }

    /// <summary>
    /// Pattern name as text; "default" gets no special handling in this type.
    /// </summary>
    private string _customRingingSignalPattern = "default";

    public string CustomRingingSignalPattern
    {
        get => _customRingingSignalPattern;
        init => _customRingingSignalPattern = value;
    }

    /// <summary>
    /// Independent of UiLanguage below. Both default to "de", and changing one leaves the other
    /// unchanged.
    /// </summary>
    private string _interfaceLanguage = "de";

    public string InterfaceLanguage
    {
        get => _interfaceLanguage;
        init => _interfaceLanguage = value;
    }

    /// <summary>
    /// Theme key as text, resolved elsewhere.
    /// </summary>
    private string _uiTheme = "galsaza";

    public string UiTheme
    {
        get => _uiTheme;
        init => _uiTheme = value;
    }

    /// <summary>
    /// Each instance starts with its own ConnectorWizardState, and `with` copies share that object
    /// by reference.
    /// </summary>
    private ConnectorWizardState _wizardState = new();

    public ConnectorWizardState WizardState
    {
        get => _wizardState;
        init => _wizardState = value;
    }

    /// <summary>
    /// Profile name as text; it sits beside PhoneDefaultCountryCode, which includes the plus sign.
    /// </summary>
    private string _phoneNumberFormatProfile = "germanNationalWithPrefix0";

    public string PhoneNumberFormatProfile
    {
        get => _phoneNumberFormatProfile;
        init => _phoneNumberFormatProfile = value;
    }

    /// <summary>
    /// Carries a leading "+", unlike NationalCountryCode, which ApplyDialRules expects without one.
    /// </summary>
    private string _phoneDefaultCountryCode = "+49";

    public string PhoneDefaultCountryCode
    {
        get => _phoneDefaultCountryCode;
        init => _phoneDefaultCountryCode = value;
    }

    /// <summary>
    /// Candidate contact phone field names in one comma-separated string. The company list below
    /// differs in its entries, and neither is split here.
    /// </summary>
    private string _actContactPhoneFields = "Phone,BusinessPhone,WorkPhone,OfficePhone,Mobile,MobilePhone,CellPhone,HomePhone";

    public string ActContactPhoneFields
    {
        get => _actContactPhoneFields;
        init => _actContactPhoneFields = value;
    }

    private string _actCompanyPhoneFields = "Phone,MainPhone,BusinessPhone,WorkPhone,TollFreePhone";

    public string ActCompanyPhoneFields
    {
        get => _actCompanyPhoneFields;
        init => _actCompanyPhoneFields = value;
    }

    /// <summary>
    /// A string kept separately from the ContactSourceProfiles list. Nothing here keeps the two in
    /// step.
    /// </summary>
    private string _activeContactSourceProfiles = string.Empty;

    public string ActiveContactSourceProfiles
    {
        get => _activeContactSourceProfiles;
        init => _activeContactSourceProfiles = value;
    }

    /// <summary>
    /// Starts as an empty array, never null, unless a caller assigns null through init.
    /// </summary>
    private IReadOnlyList<ContactSourceProfile> _contactSourceProfiles = Array.Empty<ContactSourceProfile>();

    public IReadOnlyList<ContactSourceProfile> ContactSourceProfiles
    {
        get => _contactSourceProfiles;
        init => _contactSourceProfiles = value;
    }

    /// <summary>
    /// On by default, next to the comma-separated process list that
    /// AcousticSuppressionSourceProcessNames defaults to.
    /// </summary>
    private bool _enableOpticalOnlySignalingOnActiveAudio = true;

    public bool EnableOpticalOnlySignalingOnActiveAudio
    {
        get => _enableOpticalOnlySignalingOnActiveAudio;
        init => _enableOpticalOnlySignalingOnActiveAudio = value;
    }

    private string _acousticSuppressionSourceProcessNames = DefaultAcousticSuppressionSourceProcessNames;

    public string AcousticSuppressionSourceProcessNames
    {
        get => _acousticSuppressionSourceProcessNames;
        init => _acousticSuppressionSourceProcessNames = value;
    }

    private bool _enableActiveLevelControl = true;

    public bool EnableActiveLevelControl
    {
        get => _enableActiveLevelControl;
        init => _enableActiveLevelControl = value;
    }

    /// <summary>
    /// The three level-control percentages are stored without range checks. The max gain default of
    /// 220 shows that gain values above 100 are expected, while the target of 55 and limiter of 88
    /// sit below 100.
    /// </summary>
    private int _activeLevelControlTargetPercent = 55;

    public int ActiveLevelControlTargetPercent
    {
        get => _activeLevelControlTargetPercent;
        init => _activeLevelControlTargetPercent = value;
    }

    private int _activeLevelControlMaxGainPercent = 220;

    public int ActiveLevelControlMaxGainPercent
    {
        get => _activeLevelControlMaxGainPercent;
        init => _activeLevelControlMaxGainPercent = value;
    }

    private int _activeLevelControlLimiterPercent = 88;

    public int ActiveLevelControlLimiterPercent
    {
        get => _activeLevelControlLimiterPercent;
        init => _activeLevelControlLimiterPercent = value;
    }

    /// <summary>
    /// The bridge is off by default, and its input and output device ids start empty.
    /// </summary>
    private bool _enableMicrophoneBridge;

    public bool EnableMicrophoneBridge
    {
        get => _enableMicrophoneBridge;
        init => _enableMicrophoneBridge = value;
    }

    private string _microphoneBridgeInputDeviceId = string.Empty;

    public string MicrophoneBridgeInputDeviceId
    {
        get => _microphoneBridgeInputDeviceId;
        init => _microphoneBridgeInputDeviceId = value;
    }

    private string _microphoneBridgeOutputDeviceId = string.Empty;

    public string MicrophoneBridgeOutputDeviceId
    {
        get => _microphoneBridgeOutputDeviceId;
        init => _microphoneBridgeOutputDeviceId = value;
    }

    private bool _enableAudioWatchdog = true;

    public bool EnableAudioWatchdog
    {
        get => _enableAudioWatchdog;
        init => _enableAudioWatchdog = value;
    }

    /// <summary>
    /// Seconds between watchdog checks, used only as stored; there is no lower bound here.
    /// </summary>
    private int _audioWatchdogPollIntervalSeconds = 2;

    public int AudioWatchdogPollIntervalSeconds
    {
        get => _audioWatchdogPollIntervalSeconds;
        init => _audioWatchdogPollIntervalSeconds = value;
    }

    /// <summary>
    /// Both consent switches default to false, so the default RecordingConsentPrompt is not played
    /// or checked until one is turned on.
    /// </summary>
    private bool _enableConsentPromptPlayback;

    public bool EnableConsentPromptPlayback
    {
        get => _enableConsentPromptPlayback;
        init => _enableConsentPromptPlayback = value;
    }

    private bool _enableRecordingConsentCheck;

    public bool EnableRecordingConsentCheck
    {
        get => _enableRecordingConsentCheck;
        init => _enableRecordingConsentCheck = value;
    }

    private string _recordingConsentPrompt = DefaultRecordingConsentPrompt;

    public string RecordingConsentPrompt
    {
        get => _recordingConsentPrompt;
        init => _recordingConsentPrompt = value;
    }

    /// <summary>
    /// Empty by default; this type does not choose a fallback directory.
    /// </summary>
    private string _callRecordingDirectory = string.Empty;

    public string CallRecordingDirectory
    {
        get => _callRecordingDirectory;
        init => _callRecordingDirectory = value;
    }

    /// <summary>
    /// Format as a lowercase string; validity of other values is not checked here.
    /// </summary>
    private string _callRecordingFormat = "mp3";

    public string CallRecordingFormat
    {
        get => _callRecordingFormat;
        init => _callRecordingFormat = value;
    }

    /// <summary>
    /// Contact sync is off by default; the interval and limits below apply once it is enabled.
    /// </summary>
    private bool _syncContactsToMicroSip = false;

    public bool SyncContactsToMicroSip
    {
        get => _syncContactsToMicroSip;
        init => _syncContactsToMicroSip = value;
    }

    private int _contactSyncIntervalMinutes = 30;

    public int ContactSyncIntervalMinutes
    {
        get => _contactSyncIntervalMinutes;
        init => _contactSyncIntervalMinutes = value;
    }

    /// <summary>
    /// Global contact-sync limit. ResolveContactSyncMaxItems returns it whenever the per-source
    /// limit for a source is zero or negative.
    /// </summary>
    private int _contactSyncMaxItems = 5000;

    public int ContactSyncMaxItems
    {
        get => _contactSyncMaxItems;
        init => _contactSyncMaxItems = value;
    }

    /// <summary>
    /// All per-source limits default to 0, meaning "use ContactSyncMaxItems" and not "sync
    /// nothing".
    /// </summary>
    private int _contactSyncMaxItemsPortal;

    public int ContactSyncMaxItemsPortal
    {
        get => _contactSyncMaxItemsPortal;
        init => _contactSyncMaxItemsPortal = value;
    }

    private int _contactSyncMaxItemsActLocal;

    public int ContactSyncMaxItemsActLocal
    {
        get => _contactSyncMaxItemsActLocal;
        init => _contactSyncMaxItemsActLocal = value;
    }

    private int _contactSyncMaxItemsActWeb;

    public int ContactSyncMaxItemsActWeb
    {
        get => _contactSyncMaxItemsActWeb;
        init => _contactSyncMaxItemsActWeb = value;
    }

    private int _contactSyncMaxItemsOutlook;

    public int ContactSyncMaxItemsOutlook
    {
        get => _contactSyncMaxItemsOutlook;
        init => _contactSyncMaxItemsOutlook = value;
    }

    private int _contactSyncMaxItemsGoogle;

    public int ContactSyncMaxItemsGoogle
    {
        get => _contactSyncMaxItemsGoogle;
        init => _contactSyncMaxItemsGoogle = value;
    }

    /// <summary>
    /// Picks the item limit for a source name. Null or unknown sources, including "auto", fall into
    /// the default arm and get the global limit. With ContactSyncMaxItemsOutlook = 200, " Outlook "
    /// gives 200; if it stays 0, the result is 5000 by default.
    /// </summary>
    public int ResolveContactSyncMaxItems(string? source)
    {
        // Trimming and invariant lowercasing make the match case- and padding-insensitive. A null
        // source skips both calls and matches the default arm.
        var chosen = source?.Trim().ToLowerInvariant() switch
        {
            "portal" => ContactSyncMaxItemsPortal,
            "act-local" => ContactSyncMaxItemsActLocal,
            "act-web" => ContactSyncMaxItemsActWeb,
            "outlook" => ContactSyncMaxItemsOutlook,
            "google" => ContactSyncMaxItemsGoogle,
            _ => 0
        };

        // Only strictly positive per-source values win. The global value is returned as stored,
        // with no clamp of its own.
        return chosen > 0 ? chosen : ContactSyncMaxItems;
    }

    /// <summary>
    /// "*" is the default query text, passed on as stored.
    /// </summary>
    private string _contactSyncQuery = "*";

    public string ContactSyncQuery
    {
        get => _contactSyncQuery;
        init => _contactSyncQuery = value;
    }

    /// <summary>
    /// "auto" has no case in ResolveContactSyncMaxItems, so passing it there yields the global
    /// limit.
    /// </summary>
    private string _contactSyncDirectorySource = "auto";

    public string ContactSyncDirectorySource
    {
        get => _contactSyncDirectorySource;
        init => _contactSyncDirectorySource = value;
    }

    private bool _enableIncomingCallOverlay = true;

    public bool EnableIncomingCallOverlay
    {
        get => _enableIncomingCallOverlay;
        init => _enableIncomingCallOverlay = value;
    }

    /// <summary>
    /// Seconds the overlay stays visible; no bounds are applied here.
    /// </summary>
    private int _incomingCallOverlayDurationSeconds = 8;

    public int IncomingCallOverlayDurationSeconds
    {
        get => _incomingCallOverlayDurationSeconds;
        init => _incomingCallOverlayDurationSeconds = value;
    }

    /// <summary>
    /// All local SDK connection fields start empty, including the credentials.
    /// </summary>
    private string _actSdkAssemblyPath = string.Empty;

    public string ActSdkAssemblyPath
    {
        get => _actSdkAssemblyPath;
        init => _actSdkAssemblyPath = value;
    }

    private string _actPadFilePath = string.Empty;

    public string ActPadFilePath
    {
        get => _actPadFilePath;
        init => _actPadFilePath = value;
    }

    private string _actSdkDatabase = string.Empty;

    public string ActSdkDatabase
    {
        get => _actSdkDatabase;
        init => _actSdkDatabase = value;
    }

    private string _actSdkUsername = string.Empty;

    public string ActSdkUsername
    {
        get => _actSdkUsername;
        init => _actSdkUsername = value;
    }

    private string _actSdkPassword = string.Empty;

    public string ActSdkPassword
    {
        get => _actSdkPassword;
        init => _actSdkPassword = value;
    }

    private string _actSdkPreferredTypeName = string.Empty;

    public string ActSdkPreferredTypeName
    {
        get => _actSdkPreferredTypeName;
        init => _actSdkPreferredTypeName = value;
    }

    private string _actExecutablePath = string.Empty;

    public string ActExecutablePath
    {
        get => _actExecutablePath;
        init => _actExecutablePath = value;
    }

    /// <summary>
    /// On by default, in contrast to the history-entry switches below, which default to false.
    /// </summary>
    private bool _autoStartActOnIncomingCall = true;

    public bool AutoStartActOnIncomingCall
    {
        get => _autoStartActOnIncomingCall;
        init => _autoStartActOnIncomingCall = value;
    }

    /// <summary>
    /// Web API fields start empty and are stored without URL or credential checks.
    /// </summary>
    private string _actWebApiBaseUrl = string.Empty;

    public string ActWebApiBaseUrl
    {
        get => _actWebApiBaseUrl;
        init => _actWebApiBaseUrl = value;
    }

    private string _actWebApiDatabase = string.Empty;

    public string ActWebApiDatabase
    {
        get => _actWebApiDatabase;
        init => _actWebApiDatabase = value;
    }

    private string _actWebApiUsername = string.Empty;

    public string ActWebApiUsername
    {
        get => _actWebApiUsername;
        init => _actWebApiUsername = value;
    }

    private string _actWebApiPassword = string.Empty;

    public string ActWebApiPassword
    {
        get => _actWebApiPassword;
        init => _actWebApiPassword = value;
    }

    /// <summary>
    /// Defaults to the shared DefaultCloudDirectoryEndpointPath, as does the Google path.
    /// </summary>
    private string _outlookDirectoryEndpointPath = DefaultCloudDirectoryEndpointPath;

    public string OutlookDirectoryEndpointPath
    {
        get => _outlookDirectoryEndpointPath;
        init => _outlookDirectoryEndpointPath = value;
    }

    private string _outlookDirectorySourceToken = DefaultOutlookDirectorySourceToken;

    public string OutlookDirectorySourceToken
    {
        get => _outlookDirectorySourceToken;
        init => _outlookDirectorySourceToken = value;
    }

    /// <summary>
    /// Portal fallback is on by default for both Outlook and Google directory lookups.
    /// </summary>
    private bool _outlookDirectoryUsePortalFallback = true;

    public bool OutlookDirectoryUsePortalFallback
    {
        get => _outlookDirectoryUsePortalFallback;
        init => _outlookDirectoryUsePortalFallback = value;
    }

    private string _googleDirectoryEndpointPath = DefaultCloudDirectoryEndpointPath;

    public string GoogleDirectoryEndpointPath
    {
        get => _googleDirectoryEndpointPath;
        init => _googleDirectoryEndpointPath = value;
    }

    private string _googleDirectorySourceToken = DefaultGoogleDirectorySourceToken;

    public string GoogleDirectorySourceToken
    {
        get => _googleDirectorySourceToken;
        init => _googleDirectorySourceToken = value;
    }

    private bool _googleDirectoryUsePortalFallback = true;

    public bool GoogleDirectoryUsePortalFallback
    {
        get => _googleDirectoryUsePortalFallback;
        init => _googleDirectoryUsePortalFallback = value;
    }

    /// <summary>
    /// Both history-entry switches default to false, so no history entries are created until one is
    /// enabled.
    /// </summary>
    private bool _createPortalHistoryEntries;

    public bool CreatePortalHistoryEntries
    {
        get => _createPortalHistoryEntries;
        init => _createPortalHistoryEntries = value;
    }

    private bool _createActHistoryEntries;

    public bool CreateActHistoryEntries
    {
        get => _createActHistoryEntries;
        init => _createActHistoryEntries = value;
    }

    /// <summary>
    /// Numeric history type ids. The defaults are 1 for completed calls and transcripts, 0 for
    /// attempted calls and 2 for meetings, and none is checked against a real type list here.
    /// </summary>
    private int _actHistoryTypeId = 1;

    public int ActHistoryTypeId
    {
        get => _actHistoryTypeId;
        init => _actHistoryTypeId = value;
    }

    private int _actAttemptedHistoryTypeId;

    public int ActAttemptedHistoryTypeId
    {
        get => _actAttemptedHistoryTypeId;
        init => _actAttemptedHistoryTypeId = value;
    }

    private int _actTranscriptHistoryTypeId = 1;

    public int ActTranscriptHistoryTypeId
    {
        get => _actTranscriptHistoryTypeId;
        init => _actTranscriptHistoryTypeId = value;
    }

    private int _actMeetingHistoryTypeId = 2;

    public int ActMeetingHistoryTypeId
    {
        get => _actMeetingHistoryTypeId;
        init => _actMeetingHistoryTypeId = value;
    }

    // ---- Aufnahme-Transkription & Zusammenfassung ----

    private bool _enableRecordingTranscription = false;

    public bool EnableRecordingTranscription
    {
        get => _enableRecordingTranscription;
        init => _enableRecordingTranscription = value;
    }

    /// <summary>
    /// Mode kept as a string with a "local-mistral" default; the upload endpoint fields below start
    /// empty.
    /// </summary>
    private string _recordingTranscriptionMode = "local-mistral";

    public string RecordingTranscriptionMode
    {
        get => _recordingTranscriptionMode;
        init => _recordingTranscriptionMode = value;
    }

    private string _transcriptionUploadEndpointUrl = string.Empty;

    public string TranscriptionUploadEndpointUrl
    {
        get => _transcriptionUploadEndpointUrl;
        init => _transcriptionUploadEndpointUrl = value;
    }

    /// <summary>
    /// Same default header name as ScreenCaptureUploadApiKeyHeaderName, but the two are separate
    /// properties.
    /// </summary>
    private string _transcriptionUploadApiKeyHeaderName = "X-Api-Key";

    public string TranscriptionUploadApiKeyHeaderName
    {
        get => _transcriptionUploadApiKeyHeaderName;
        init => _transcriptionUploadApiKeyHeaderName = value;
    }

    private string _transcriptionUploadApiKey = string.Empty;

    public string TranscriptionUploadApiKey
    {
        get => _transcriptionUploadApiKey;
        init => _transcriptionUploadApiKey = value;
    }

    /// <summary>
    /// Daily minute allowances: 60 included and 0 extra by default, with no arithmetic on them in
    /// this type.
    /// </summary>
    private int _transcriptionIncludedMinutesPerDay = 60;

    public int TranscriptionIncludedMinutesPerDay
    {
        get => _transcriptionIncludedMinutesPerDay;
        init => _transcriptionIncludedMinutesPerDay = value;
    }

    private int _transcriptionExtraMinutesPerDay = 0;

    public int TranscriptionExtraMinutesPerDay
    {
        get => _transcriptionExtraMinutesPerDay;
        init => _transcriptionExtraMinutesPerDay = value;
    }

    private bool _transcriptionCacheEnabled = true;

    public bool TranscriptionCacheEnabled
    {
        get => _transcriptionCacheEnabled;
        init => _transcriptionCacheEnabled = value;
    }

    /// <summary>
    /// Transcript cache entries default to 30 days, while audio retention (90) and screen-capture
    /// retention (90) are set separately.
    /// </summary>
    private int _transcriptionCacheTtlDays = 30;

    public int TranscriptionCacheTtlDays
    {
        get => _transcriptionCacheTtlDays;
        init => _transcriptionCacheTtlDays = value;
    }

    private int _audioRetentionDays = 90;

    public int AudioRetentionDays
    {
        get => _audioRetentionDays;
        init => _audioRetentionDays = value;
    }

    /// <summary>
    /// Base address for the transcription and text-model service, stored as text.
    /// </summary>
    private string _mistralBaseUrl = "https://api.mistral.ai";

    public string MistralBaseUrl
    {
        get => _mistralBaseUrl;
        init => _mistralBaseUrl = value;
    }

    private string _mistralApiKey = string.Empty;

    public string MistralApiKey
    {
        get => _mistralApiKey;
        init => _mistralApiKey = value;
    }

    /// <summary>
    /// The transcription model and the text model have separate defaults. MistralVisionModel below
    /// shares the text model's default.
    /// </summary>
    private string _mistralTranscriptionModel = "voxtral-mini-latest";

    public string MistralTranscriptionModel
    {
        get => _mistralTranscriptionModel;
        init => _mistralTranscriptionModel = value;
    }

    private string _mistralTextModel = "mistral-small-latest";

    public string MistralTextModel
    {
        get => _mistralTextModel;
        init => _mistralTextModel = value;
    }

    private string _mistralLanguage = "de";

    public string MistralLanguage
    {
        get => _mistralLanguage;
        init => _mistralLanguage = value;
    }

    /// <summary>
    /// Summary creation is off by default, while transcript smoothing is on.
    /// </summary>
    private bool _mistralCreateSummary;

    public bool MistralCreateSummary
    {
        get => _mistralCreateSummary;
        init => _mistralCreateSummary = value;
    }

    /// <summary>
    /// Default German summary instruction. It asks for 4 to 8 bullet lines starting with "- ", so
    /// code that reads the summary can rely on that line shape only when this prompt is left
    /// unchanged.
    /// </summary>
    private string _mistralSummaryPrompt = "Fasse das folgende Gespräch stichpunktartig auf Deutsch zusammen. Liefere 4 bis 8 knappe Bulletpoints, jede Zeile beginnt mit '- ' (Bindestrich + Leerzeichen). Keine Einleitung, kein Schlusssatz, keine Meta-Kommentare. Erfinde nichts, nur Fakten aus dem Transkript.";

    public string MistralSummaryPrompt
    {
        get => _mistralSummaryPrompt;
        init => _mistralSummaryPrompt = value;
    }

    private bool _mistralSmoothTranscript = true;

    public bool MistralSmoothTranscript
    {
        get => _mistralSmoothTranscript;
        init => _mistralSmoothTranscript = value;
    }

    /// <summary>
    /// Default smoothing instruction, used as stored.
    /// </summary>
    private string _mistralSmoothingPrompt = "Du korrigierst ein Gespraechstranskript auf Deutsch. Glaette den Text, korrigiere offensichtliche Erkennungsfehler, aendere aber keine Fakten und erfinde nichts.";

    public string MistralSmoothingPrompt
    {
        get => _mistralSmoothingPrompt;
        init => _mistralSmoothingPrompt = value;
    }

    /// <summary>
    /// OAuth client values start empty. There is a client secret for Google but none for Microsoft.
    /// </summary>
    private string _googleOAuthClientId = string.Empty;

    public string GoogleOAuthClientId
    {
        get => _googleOAuthClientId;
        init => _googleOAuthClientId = value;
    }

    private string _googleOAuthClientSecret = string.Empty;

    public string GoogleOAuthClientSecret
    {
        get => _googleOAuthClientSecret;
        init => _googleOAuthClientSecret = value;
    }

    private string _microsoftOAuthClientId = string.Empty;

    public string MicrosoftOAuthClientId
    {
        get => _microsoftOAuthClientId;
        init => _microsoftOAuthClientId = value;
    }

    private string _meetingRecordingDirectory = string.Empty;

    public string MeetingRecordingDirectory
    {
        get => _meetingRecordingDirectory;
        init => _meetingRecordingDirectory = value;
    }

    /// <summary>
    /// Meeting recorder device ids start empty, like the other device ids in this record.
    /// </summary>
    private string _meetingRecorderLoopbackDeviceId = string.Empty;

    public string MeetingRecorderLoopbackDeviceId
    {
        get => _meetingRecorderLoopbackDeviceId;
        init => _meetingRecorderLoopbackDeviceId = value;
    }

    private string _meetingRecorderMicrophoneDeviceId = string.Empty;

    public string MeetingRecorderMicrophoneDeviceId
    {
        get => _meetingRecorderMicrophoneDeviceId;
        init => _meetingRecorderMicrophoneDeviceId = value;
    }

    private string _screenCaptureDirectory = string.Empty;

    public string ScreenCaptureDirectory
    {
        get => _screenCaptureDirectory;
        init => _screenCaptureDirectory = value;
    }

    /// <summary>
    /// Retention days for screen captures, independent of AudioRetentionDays.
    /// </summary>
    private int _screenCaptureRetentionDays = 90;

    public int ScreenCaptureRetentionDays
    {
        get => _screenCaptureRetentionDays;
        init => _screenCaptureRetentionDays = value;
    }

    // ---- Bildschirmfoto- und Bildschirmvideo-Aufnahme ----

    private string _screenshotFormat = "jpeg";
    /// <summary>
    /// Format name as text with "jpeg" by default. ScreenshotJpegQuality is the quality value that
    /// goes with it, stored without range checks.
    /// </summary>
    public string ScreenshotFormat
    {
        get => _screenshotFormat;
        init => _screenshotFormat = value;
    }

    private int _screenshotJpegQuality = 85;
    public int ScreenshotJpegQuality
    {
        get => _screenshotJpegQuality;
        init => _screenshotJpegQuality = value;
    }

    /// <summary>
    /// Clipboard copy is on by default.
    /// </summary>
    private bool _copyScreenshotToClipboard = true;
    public bool CopyScreenshotToClipboard
    {
        get => _copyScreenshotToClipboard;
        init => _copyScreenshotToClipboard = value;
    }

    /// <summary>
    /// Screen-recording defaults are 4000 kbps and 15 frames per second, stored unchecked.
    /// </summary>
    private int _screenRecordingVideoBitrateKbps = 4000;
    public int ScreenRecordingVideoBitrateKbps
    {
        get => _screenRecordingVideoBitrateKbps;
        init => _screenRecordingVideoBitrateKbps = value;
    }

    private int _screenRecordingFrameRate = 15;
    public int ScreenRecordingFrameRate
    {
        get => _screenRecordingFrameRate;
        init => _screenRecordingFrameRate = value;
    }

    /// <summary>
    /// Upload endpoint and key start empty, while the header name defaults to the same text as the
    /// transcription upload header.
    /// </summary>
    private string _screenCaptureUploadEndpointUrl = string.Empty;
    public string ScreenCaptureUploadEndpointUrl
    {
        get => _screenCaptureUploadEndpointUrl;
        init => _screenCaptureUploadEndpointUrl = value;
    }

    private string _screenCaptureUploadApiKeyHeaderName = "X-Api-Key";
    public string ScreenCaptureUploadApiKeyHeaderName
    {
        get => _screenCaptureUploadApiKeyHeaderName;
        init => _screenCaptureUploadApiKeyHeaderName = value;
    }

    private string _screenCaptureUploadApiKey = string.Empty;
    public string ScreenCaptureUploadApiKey
    {
        get => _screenCaptureUploadApiKey;
        init => _screenCaptureUploadApiKey = value;
    }

    /// <summary>
    /// Defaults to the same model name as MistralTextModel but can be set separately.
    /// </summary>
    private string _mistralVisionModel = "mistral-small-latest";
    public string MistralVisionModel
    {
        get => _mistralVisionModel;
        init => _mistralVisionModel = value;
    }

    private string _screenshotAnalysisPrompt = "Beschreibe sachlich und knapp, was auf diesem Screenshot zu sehen ist: Anwendung/Fenster, wesentliche Inhalte und erkennbarer Text. Antworte auf Deutsch.";
    public string ScreenshotAnalysisPrompt
    {
        get => _screenshotAnalysisPrompt;
        init => _screenshotAnalysisPrompt = value;
    }

    private bool _enableScreenCaptureHotkey = true;
    public bool EnableScreenCaptureHotkey
    {
        get => _enableScreenCaptureHotkey;
        init => _enableScreenCaptureHotkey = value;
    }

    /// <summary>
    /// Hotkey kept as display text with the German modifier name "Strg". Parsing and registration
    /// happen outside this type.
    /// </summary>
    private string _screenCaptureHotkey = "Strg+Alt+S";
    public string ScreenCaptureHotkey
    {
        get => _screenCaptureHotkey;
        init => _screenCaptureHotkey = value;
    }

    /// <summary>
    /// Magnifier radius with a default of 90, no bounds here.
    /// </summary>
    private int _screenMagnifierRadius = 90;
    public int ScreenMagnifierRadius
    {
        get => _screenMagnifierRadius;
        init => _screenMagnifierRadius = value;
    }

    // ---- Angebotserstellung ----

    private string _offerLanguage = "de";

    public string OfferLanguage
    {
        get => _offerLanguage;
        init => _offerLanguage = value;
    }

    /// <summary>
    /// Default offer instruction; the company fields below start empty and are not inserted into it
    /// by this type.
    /// </summary>
    private string _offerPrompt = "Du bist ein Vertriebsassistent. Erstelle ein professionelles Angebot basierend auf dem Gespraechsprotokoll. Strukturiere es mit Anrede, empfohlenen Produkten, Preistabelle, Zahlungsbedingungen und freundlichem Abschluss.";

    public string OfferPrompt
    {
        get => _offerPrompt;
        init => _offerPrompt = value;
    }

    private string _offerCustomProducts = string.Empty;

    public string OfferCustomProducts
    {
        get => _offerCustomProducts;
        init => _offerCustomProducts = value;
    }

    private string _offerCompanyName = string.Empty;

    public string OfferCompanyName
    {
        get => _offerCompanyName;
        init => _offerCompanyName = value;
    }

    private string _offerCompanyAddress = string.Empty;

    public string OfferCompanyAddress
    {
        get => _offerCompanyAddress;
        init => _offerCompanyAddress = value;
    }

    private string _offerCompanyPhone = string.Empty;

    public string OfferCompanyPhone
    {
        get => _offerCompanyPhone;
        init => _offerCompanyPhone = value;
    }

    private string _offerCompanyEmail = string.Empty;

    public string OfferCompanyEmail
    {
        get => _offerCompanyEmail;
        init => _offerCompanyEmail = value;
    }

    /// <summary>
    /// Payment terms held as free text.
    /// </summary>
    private string _offerPaymentTerms = "14 Tage netto, 2% Skonto bei Zahlung innerhalb von 7 Tagen";

    public string OfferPaymentTerms
    {
        get => _offerPaymentTerms;
        init => _offerPaymentTerms = value;
    }

    /// <summary>
    /// A string, not an int, so "30" is never parsed or range-checked here.
    /// </summary>
    private string _offerValidityDays = "30";

    public string OfferValidityDays
    {
        get => _offerValidityDays;
        init => _offerValidityDays = value;
    }

    /// <summary>
    /// Timestamp of the last sync kept as a string; this type does not enforce any format, unlike
    /// PortalProvisioningAppliedAt, which is a DateTimeOffset.
    /// </summary>
    private string _lastContactSyncAt = string.Empty;

    public string LastContactSyncAt
    {
        get => _lastContactSyncAt;
        init => _lastContactSyncAt = value;
    }

    private bool _lastContactSyncSuccess = false;

    public bool LastContactSyncSuccess
    {
        get => _lastContactSyncSuccess;
        init => _lastContactSyncSuccess = value;
    }

    private string _lastContactSyncMessage = string.Empty;

    public string LastContactSyncMessage
    {
        get => _lastContactSyncMessage;
        init => _lastContactSyncMessage = value;
    }

    /// <summary>
    /// Last-sync status fields default to "never synced": empty text, false, 0.
    /// </summary>
    private int _lastContactSyncCount = 0;

    public int LastContactSyncCount
    {
        get => _lastContactSyncCount;
        init => _lastContactSyncCount = value;
    }

    private string _lastContactSyncSources = string.Empty;

    public string LastContactSyncSources
    {
        get => _lastContactSyncSources;
        init => _lastContactSyncSources = value;
    }

    // Set by the portal provisioning after a run that applied a configuration.
    private string? _portalProvisioningAppliedVersion;

    public string? PortalProvisioningAppliedVersion
    {
        get => _portalProvisioningAppliedVersion;
        init => _portalProvisioningAppliedVersion = value;
    }

    /// <summary>
    /// Null until provisioning records an application, as with the applied version and portal user.
    /// </summary>
    private DateTimeOffset? _portalProvisioningAppliedAt;

    public DateTimeOffset? PortalProvisioningAppliedAt
    {
        get => _portalProvisioningAppliedAt;
        init => _portalProvisioningAppliedAt = value;
    }

    private string? _portalProvisioningPortalUser;

    public string? PortalProvisioningPortalUser
    {
        get => _portalProvisioningPortalUser;
        init => _portalProvisioningPortalUser = value;
    }

    /// <summary>
    /// Terms acceptance starts false with empty time, user and version strings, and nothing here
    /// ties these four together.
    /// </summary>
    private bool _termsAccepted;

    public bool TermsAccepted
    {
        get => _termsAccepted;
        init => _termsAccepted = value;
    }

    private string _termsAcceptedAt = string.Empty;

    public string TermsAcceptedAt
    {
        get => _termsAcceptedAt;
        init => _termsAcceptedAt = value;
    }

    private string _termsAcceptedBy = string.Empty;

    public string TermsAcceptedBy
    {
        get => _termsAcceptedBy;
        init => _termsAcceptedBy = value;
    }

    private string _termsVersion = string.Empty;

    public string TermsVersion
    {
        get => _termsVersion;
        init => _termsVersion = value;
    }

    private string _uiLanguage = "de";

    public string UiLanguage
    {
        get => _uiLanguage;
        init => _uiLanguage = value;
    }

    /// <summary>
    /// Startup and update notification switches all default to on.
    /// </summary>
    private bool _runOnStartup = true;

    public bool RunOnStartup
    {
        get => _runOnStartup;
        init => _runOnStartup = value;
    }

    private bool _enableAutoUpdateNotifications = true;

    public bool EnableAutoUpdateNotifications
    {
        get => _enableAutoUpdateNotifications;
        init => _enableAutoUpdateNotifications = value;
    }

    private bool _enableMicroSipAutoUpdate = true;

    public bool EnableMicroSipAutoUpdate
    {
        get => _enableMicroSipAutoUpdate;
        init => _enableMicroSipAutoUpdate = value;
    }

    /// <summary>
    /// Days between update checks, stored unchecked.
    /// </summary>
    private int _microSipUpdateCheckIntervalDays = 30;

    public int MicroSipUpdateCheckIntervalDays
    {
        get => _microSipUpdateCheckIntervalDays;
        init => _microSipUpdateCheckIntervalDays = value;
    }

    /// <summary>
    /// On by default, separate from EnableMicroSipAutoUpdate.
    /// </summary>
    private bool _disableMicroSipOwnUpdateCheck = true;

    public bool DisableMicroSipOwnUpdateCheck
    {
        get => _disableMicroSipOwnUpdateCheck;
        init => _disableMicroSipOwnUpdateCheck = value;
    }

    // ---- Externe Rufnummer-Recherche ----

    private bool _enableUnknownNumberResearch = true;

    /// <summary>
    /// Research is enabled but does not run automatically unless UnknownNumberResearchAutoRun is
    /// set.
    /// </summary>
    public bool EnableUnknownNumberResearch
    {
        get => _enableUnknownNumberResearch;
        init => _enableUnknownNumberResearch = value;
    }

    private bool _unknownNumberResearchAutoRun;

    public bool UnknownNumberResearchAutoRun
    {
        get => _unknownNumberResearchAutoRun;
        init => _unknownNumberResearchAutoRun = value;
    }

    /// <summary>
    /// The key and search engine id both start empty.
    /// </summary>
    private string _numberResearchApiKey = string.Empty;

    public string NumberResearchApiKey
    {
        get => _numberResearchApiKey;
        init => _numberResearchApiKey = value;
    }

    private string _numberResearchSearchEngineId = string.Empty;

    public string NumberResearchSearchEngineId
    {
        get => _numberResearchSearchEngineId;
        init => _numberResearchSearchEngineId = value;
    }

    /// <summary>
    /// Both default target lists are the single token "portal", stored as text.
    /// </summary>
    private string _protocolDefaultTargets = "portal";

    public string ProtocolDefaultTargets
    {
        get => _protocolDefaultTargets;
        init => _protocolDefaultTargets = value;
    }

    private string _followUpDefaultTargets = "portal";

    public string FollowUpDefaultTargets
    {
        get => _followUpDefaultTargets;
        init => _followUpDefaultTargets = value;
    }

    /// <summary>
    /// On by default; the dial rules in this record do not read it.
    /// </summary>
    private bool _appendSipDomainOnDial = true;

    public bool AppendSipDomainOnDial
    {
        get => _appendSipDomainOnDial;
        init => _appendSipDomainOnDial = value;
    }

    /// <summary>
    /// Off by default, so ApplyDialRules leaves "+…" and "00…" numbers alone unless this is
    /// enabled.
    /// </summary>
    private bool _convertInternationalToNational = false;

    public bool ConvertInternationalToNational
    {
        get => _convertInternationalToNational;
        init => _convertInternationalToNational = value;
    }

    /// <summary>
    /// Digits only, without "+". With "+49" here, ApplyDialRules would look for "++49" and "00+49",
    /// so no number would match.
    /// </summary>
    private string _nationalCountryCode = "49";

    public string NationalCountryCode
    {
        get => _nationalCountryCode;
        init => _nationalCountryCode = value;
    }

    /// <summary>
    /// Empty by default, which makes ApplyDialOutPrefix return every number unchanged.
    /// </summary>
    private string _dialOutPrefix = string.Empty;

    public string DialOutPrefix
    {
        get => _dialOutPrefix;
        init => _dialOutPrefix = value;
    }

    /// <summary>
    /// Minimum digit count a number needs before the prefix is added. Negative values behave like
    /// 0.
    /// </summary>
    private int _dialOutPrefixMinNumberLength = 5;

    public int DialOutPrefixMinNumberLength
    {
        get => _dialOutPrefixMinNumberLength;
        init => _dialOutPrefixMinNumberLength = value;
    }

    /// <summary>
    /// Runs the optional international-to-national rewrite and then the dial-out prefix step, in
    /// that order. Because the rewrite removes the leading "+", the prefix step's "+"→"00"
    /// conversion applies only to numbers that were not rewritten.
    /// </summary>
    public string ApplyDialRules(string phoneNumber)
    {
        var processed = phoneNumber;
        // All three conditions must hold. A blank country code or blank number skips the rewrite
        // but still goes through ApplyDialOutPrefix.
        if (ConvertInternationalToNational && !string.IsNullOrWhiteSpace(NationalCountryCode) && !string.IsNullOrWhiteSpace(processed))
        {
            var cc = NationalCountryCode.Trim();
            // Ordinal prefix match on the untrimmed number, so leading spaces or other separators
            // prevent a match.
            if (processed.StartsWith("+" + cc, StringComparison.Ordinal))
            {
                // Drops "+" plus the code and adds a trunk "0": with code "49", "+49301234"
                // becomes "0301234".
                processed = "0" + processed[(cc.Length + 1)..];
            }
            else if (processed.StartsWith("00" + cc, StringComparison.Ordinal))
            {
                // Skips two more characters for the "00" form: with code "49", "0049301234" loses
                // its first four characters and becomes "0301234".
                processed = "0" + processed[(cc.Length + 2)..];
            }
        }
        // The prefix step runs on every path, whether or not a rewrite happened.
        return ApplyDialOutPrefix(processed);
    }

    /// <summary>
    /// Puts DialOutPrefix in front of numbers long enough to be external. With prefix "0" and
    /// minimum 5, "123" has 3 digits and stays "123", while "+4930123" has 9 digits and becomes
    /// "0004930123".
    /// </summary>
    public string ApplyDialOutPrefix(string phoneNumber)
    {
        // The trimmed prefix is what gets prepended, so surrounding spaces in the setting are not
        // dialled.
        var prefix = DialOutPrefix?.Trim();
        // An empty prefix or blank number returns the input as is, including a null number.
        if (string.IsNullOrEmpty(prefix) || string.IsNullOrWhiteSpace(phoneNumber))
        {
            return phoneNumber;
        }

        // Counts digit characters only, so spaces, dashes and "+" do not add to the length checked
        // against the minimum.
        var digitCount = phoneNumber.Count(char.IsDigit);
        // Math.Max makes a negative minimum act as 0, so every non-blank number then qualifies.
        if (digitCount < Math.Max(0, DialOutPrefixMinNumberLength))
        {
            return phoneNumber;
        }

        // Replaces a leading "+" with "00" so the prefix sits in front of a dialable international
        // form, not before a literal plus.
        var normalized = phoneNumber.StartsWith('+')
            ? "00" + phoneNumber[1..]
            : phoneNumber;
        // Plain concatenation; no separator is placed between the prefix and the number.
        return prefix + normalized;
    }

    /// <summary>
    /// Trims the input and maps null to an empty string. Only the legacy value, in any case, is
    /// replaced with DefaultTenantIdentifier, and empty input stays empty.
    /// </summary>
    public static string NormalizeTenantIdentifier(string? rawValue)
    {
        var normalized = rawValue?.Trim() ?? string.Empty;
        return string.Equals(normalized, LegacyDefaultTenantIdentifier, StringComparison.OrdinalIgnoreCase)
            ? DefaultTenantIdentifier
            : normalized;
    }

    /// <summary>
    /// Trims the input and replaces blank input or the legacy client id with the machine-derived id
    /// from ResolveDefaultClientId. Any other value comes back trimmed, so " desk-7 " becomes
    /// "desk-7".
    /// </summary>
    public static string NormalizeClientId(string? rawValue)
    {
        var normalized = rawValue?.Trim() ?? string.Empty;
        // Unlike tenant normalization, blank input here never stays blank: it is always swapped
        // for the machine name or the fallback constant.
        return string.IsNullOrWhiteSpace(normalized) || string.Equals(normalized, LegacyDefaultClientId, StringComparison.OrdinalIgnoreCase)
            ? ResolveDefaultClientId()
            : normalized;
    }
}
