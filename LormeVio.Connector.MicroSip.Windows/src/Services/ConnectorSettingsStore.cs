/*
 * Loads, normalizes and persists the connector's settings as one JSON file, encrypting every
 * secret with Windows DPAPI. GetAsync loads once through LoadSettingsAsync and caches the result.
 * SaveAsync first reconciles the root SIP fields with the active profile, then normalizes and
 * writes. Each write goes through BuildSettingsDocument, which encrypts secrets into a separate
 * dictionary and blanks them in the settings node, and then WriteSettingsDocumentAtomicAsync.
 * Loading reverses this and runs schema migrations. Secrets that cannot be decrypted are kept in
 * _undecryptableSecrets and written back unchanged on the next save. All loading and writing is
 * serialized by one semaphore.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// One instance owns the cache, the semaphore and the undecryptable-secret store, so all readers
/// and writers of the settings file should go through the same instance.
/// </summary>
public sealed class ConnectorSettingsStore : IConnectorSettingsStore
{
    /// <summary>
    /// This value is written into the defaults and forced again in Normalize, so any stored
    /// TranscriptionIncludedMinutesPerDay is replaced on every load and save.
    /// </summary>
    private const int IncludedTranscriptionMinutesPerDay = 60;
    /// <summary>
    /// Every document written gets this version. On load, a lower version triggers the
    /// audio-retention and Act web API migrations below and a rewrite of the file.
    /// </summary>
    private const int CurrentDocumentSchemaVersion = 4;
    // Historischer Default-Wert für die Auslieferung — wird beim Laden als
    // "leer" behandelt, damit die Cloud-Verteilung keinen
    // Auslieferungs-Endpunkt mehr voreinstellt.
    private const string LegacyDefaultActWebApiBaseUrl = "https://legacy-host.example/act.web.api";
    // Frühere Standardwerte für die Aufnahme-Aufbewahrung — werden beim Laden
    // auf den neuen Standard gespiegelt, damit Bestandskunden
    // von der höheren Transkriptions-Aufbewahrung profitieren.
    private const int LegacyDefaultAudioRetentionDays = 7;
    /// <summary>
    /// This is the value that migrated documents below schema 3, and legacy flat files, receive in
    /// place of LegacyDefaultAudioRetentionDays.
    /// </summary>
    private const int DefaultAudioRetentionDays = 90;
    // Frühere Vision-Modelle, die abgekündigt wurden — werden beim Laden durch
    // den aktuell verfügbaren Default ersetzt, damit Konnektoren ohne manuellen
    // Eingriff weiter funktionieren.
    private const string DefaultVisionModel = "mistral-small-latest";

    /// <summary>
    /// Each of these names has two roles. It is the JSON property name that MaskSensitiveValues,
    /// HasPlaintextSecrets and ApplyRootSecret address in the settings node, so it must match the
    /// camelCase name the Web serializer defaults produce. It is also the key under which the
    /// encrypted value sits in protectedSecrets.
    /// </summary>
    private const string SecretApiKey = "apiKey";
    private const string SecretSipPassword = "sipPassword";
    private const string SecretActSdkPassword = "actSdkPassword";
    private const string SecretActWebApiPassword = "actWebApiPassword";
    private const string SecretTranscriptionUploadApiKey = "transcriptionUploadApiKey";
    private const string SecretScreenCaptureUploadApiKey = "screenCaptureUploadApiKey";
    private const string SecretMistralApiKey = "mistralApiKey";
    private const string SecretNumberResearchApiKey = "numberResearchApiKey";
    private const string SecretGoogleOAuthClientSecret = "googleOAuthClientSecret";
    /// <summary>
    /// Per-profile SIP passwords are stored under this prefix followed by the profile's ProfileId.
    /// Renaming a profile therefore changes the key, and the old entry no longer matches on load.
    /// </summary>
    private const string SecretProfileSipPasswordPrefix = "microSipProfile:";
    /// <summary>
    /// These bytes are passed to both Protect and Unprotect. Changing them makes every stored
    /// secret fail to decrypt, so all of them would land in the undecryptable store.
    /// </summary>
    private static readonly byte[] SettingsSecretEntropy = Encoding.UTF8.GetBytes("LormeVio.Connector.Settings.v2");
    // Secrets, die zwar in der Settings-Datei verschlüsselt vorliegen, aber nicht
    // entschlüsselt werden konnten (z. B. weil die Bridge unter einem anderen
    // Windows-Benutzerprofil läuft als die, die sie geschrieben hat — DPAPI ist
    // pro Benutzerprofil). Key = geschütztes Feld (Secret bzw. profileId), Value =
    // der verschlüsselte Original-String. GetAsync füllt diesen Store mit den
    // betroffenen Einträgen; SaveAsync gleicht ihn beim Zurückschreiben mit dem
    // plaintext-Wert ab, sodass die verschlüsselten Werte unter einem kompatiblen
    // Benutzerprofil unverändert wieder verfügbar sind.
    private Dictionary<string, string> _undecryptableSecrets =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The same options
    /// are used for reading and writing the wrapper document and the settings node, which keeps the
    /// property names that the secret code addresses stable.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly ILogger<ConnectorSettingsStore> _logger;
    private readonly IWindowsAutoStartService _autoStartService;
    private readonly ConnectorSettings _defaults;
    /// <summary>
    /// The semaphore admits one caller at a time. It guards loading, every file write and changes
    /// to _undecryptableSecrets. It is not reentrant, so code holding it must not call GetAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The cache stays null until the first successful load. SaveAsync replaces it, and GetAsync
    /// hands out this same instance without copying it.
    /// </summary>
    private ConnectorSettings? _cached;

    /// <summary>
    /// The defaults are built once from the bound options and are used when the file is missing,
    /// empty or corrupt. They are always passed through Normalize before use.
    /// </summary>
    public ConnectorSettingsStore(
        IOptions<MicroSipConnectorOptions> connectorOptions,
        IOptions<ConnectorSecurityOptions> securityOptions,
        IOptions<ConnectorSiteOptions> siteOptions,
        IWindowsAutoStartService autoStartService,
        ILogger<ConnectorSettingsStore> logger)
    {
        _logger = logger;
        _autoStartService = autoStartService;
        // The SIP root fields and the single default profile are all blank with udp transport.
        // Secrets from the options, such as ApiKey, become default values and are encrypted the
        // first time the defaults are written.
        _defaults = new ConnectorSettings
        {
            PortalBaseUrl = connectorOptions.Value.PortalBaseUrl,
            TenantIdentifier = connectorOptions.Value.TenantIdentifier,
            ClientId = connectorOptions.Value.ClientId,
            PreferredCallClient = DesktopCallClientKinds.Normalize(connectorOptions.Value.PreferredCallClient),
            MicroSipExecutablePath = connectorOptions.Value.MicroSipExecutablePath,
            ThreeCxExecutablePath = connectorOptions.Value.ThreeCxExecutablePath,
            ThreeCxDialUriTemplate = connectorOptions.Value.ThreeCxDialUriTemplate,
            WindowsTapiLineName = connectorOptions.Value.WindowsTapiLineName,
            AutoStartClient = connectorOptions.Value.AutoStartClient,
            EmitSampleEventOnStartup = connectorOptions.Value.EmitSampleEventOnStartup,
            PollIntervalSeconds = Math.Max(1, (int)connectorOptions.Value.PollInterval.TotalSeconds),
            ApiKeyHeaderName = securityOptions.Value.ApiKeyHeaderName,
            ApiKey = securityOptions.Value.ApiKey,
            TestPhoneNumber = connectorOptions.Value.TestPhoneNumber,
            StartMinimized = connectorOptions.Value.StartMinimized,
            MicroSipLanguagePresetId = connectorOptions.Value.MicroSipLanguagePresetId,
            ActiveMicroSipProfileId = "profile-1",
            MicroSipProfiles =
            [
                new MicroSipProfileSettings
                {
                    // This id matches ActiveMicroSipProfileId above, so Normalize finds this
                    // profile as the active one without falling back.
                    ProfileId = "profile-1",
                    AccountId = 1,
                    SipProvider = string.Empty,
                    SipProviderPresetId = string.Empty,
                    SipServer = string.Empty,
                    SipDomain = string.Empty,
                    SipUsername = string.Empty,
                    SipAuthId = string.Empty,
                    SipPassword = string.Empty,
                    SipDisplayName = string.Empty,
                    SipProxy = string.Empty,
                    SipTransport = "udp",
                    SipVoicemailNumber = string.Empty
                }
            ],
            SipProvider = string.Empty,
            SipProviderPresetId = string.Empty,
            SipServer = string.Empty,
            SipDomain = string.Empty,
            SipUsername = string.Empty,
            SipAuthId = string.Empty,
            SipPassword = string.Empty,
            SipDisplayName = string.Empty,
            SipProxy = string.Empty,
            SipTransport = "udp",
            SipVoicemailNumber = string.Empty,
            EnableCallRecording = connectorOptions.Value.EnableCallRecording,
            ForwardCallRecordingsToPortal = connectorOptions.Value.ForwardCallRecordingsToPortal,
            RecordingConsentConfirmed = connectorOptions.Value.RecordingConsentConfirmed,
            MicroSipAudioRingDeviceId = connectorOptions.Value.MicroSipAudioRingDeviceId,
            MicroSipAudioOutputDeviceId = connectorOptions.Value.MicroSipAudioOutputDeviceId,
            MicroSipAudioInputDeviceId = connectorOptions.Value.MicroSipAudioInputDeviceId,
            PreferLormeVioWaveMapperDevices = connectorOptions.Value.PreferLormeVioWaveMapperDevices,
            EnableLormeVioManagedRecording = connectorOptions.Value.EnableLormeVioManagedRecording,
            EnableCustomRingingSignal = connectorOptions.Value.EnableCustomRingingSignal,
            CustomRingingSignalDeviceId = connectorOptions.Value.CustomRingingSignalDeviceId,
            CustomRingingSignalVolumePercent = connectorOptions.Value.CustomRingingSignalVolumePercent,
            EnableOpticalOnlySignalingOnActiveAudio = connectorOptions.Value.EnableOpticalOnlySignalingOnActiveAudio,
            AcousticSuppressionSourceProcessNames = connectorOptions.Value.AcousticSuppressionSourceProcessNames,
            EnableActiveLevelControl = connectorOptions.Value.EnableActiveLevelControl,
            ActiveLevelControlTargetPercent = connectorOptions.Value.ActiveLevelControlTargetPercent,
            ActiveLevelControlMaxGainPercent = connectorOptions.Value.ActiveLevelControlMaxGainPercent,
            ActiveLevelControlLimiterPercent = connectorOptions.Value.ActiveLevelControlLimiterPercent,
            EnableMicrophoneBridge = connectorOptions.Value.EnableMicrophoneBridge,
            MicrophoneBridgeInputDeviceId = connectorOptions.Value.MicrophoneBridgeInputDeviceId,
            MicrophoneBridgeOutputDeviceId = connectorOptions.Value.MicrophoneBridgeOutputDeviceId,
            EnableAudioWatchdog = connectorOptions.Value.EnableAudioWatchdog,
            AudioWatchdogPollIntervalSeconds = connectorOptions.Value.AudioWatchdogPollIntervalSeconds,
            EnableConsentPromptPlayback = connectorOptions.Value.EnableConsentPromptPlayback,
            EnableRecordingConsentCheck = connectorOptions.Value.EnableRecordingConsentCheck,
            RecordingConsentPrompt = connectorOptions.Value.RecordingConsentPrompt,
            CallRecordingDirectory = connectorOptions.Value.CallRecordingDirectory,
            CallRecordingFormat = connectorOptions.Value.CallRecordingFormat,
            SyncContactsToMicroSip = connectorOptions.Value.SyncContactsToMicroSip,
            ContactSyncIntervalMinutes = connectorOptions.Value.ContactSyncIntervalMinutes,
            ContactSyncMaxItems = connectorOptions.Value.ContactSyncMaxItems,
            ContactSyncQuery = connectorOptions.Value.ContactSyncQuery,
            ContactSyncDirectorySource = connectorOptions.Value.ContactSyncDirectorySource,
            EnableIncomingCallOverlay = connectorOptions.Value.EnableIncomingCallOverlay,
            IncomingCallOverlayDurationSeconds = connectorOptions.Value.IncomingCallOverlayDurationSeconds,
            ActSdkAssemblyPath = connectorOptions.Value.ActSdkAssemblyPath,
            ActPadFilePath = connectorOptions.Value.ActPadFilePath,
            ActSdkDatabase = connectorOptions.Value.ActSdkDatabase,
            ActSdkUsername = connectorOptions.Value.ActSdkUsername,
            ActSdkPassword = connectorOptions.Value.ActSdkPassword,
            ActSdkPreferredTypeName = connectorOptions.Value.ActSdkPreferredTypeName,
            ActExecutablePath = connectorOptions.Value.ActExecutablePath,
            AutoStartActOnIncomingCall = connectorOptions.Value.AutoStartActOnIncomingCall,
            ActWebApiBaseUrl = connectorOptions.Value.ActWebApiBaseUrl,
            ActWebApiDatabase = connectorOptions.Value.ActWebApiDatabase,
            ActWebApiUsername = connectorOptions.Value.ActWebApiUsername,
            ActWebApiPassword = connectorOptions.Value.ActWebApiPassword,
            OutlookDirectoryEndpointPath = connectorOptions.Value.OutlookDirectoryEndpointPath,
            OutlookDirectorySourceToken = connectorOptions.Value.OutlookDirectorySourceToken,
            OutlookDirectoryUsePortalFallback = connectorOptions.Value.OutlookDirectoryUsePortalFallback,
            GoogleDirectoryEndpointPath = connectorOptions.Value.GoogleDirectoryEndpointPath,
            GoogleDirectorySourceToken = connectorOptions.Value.GoogleDirectorySourceToken,
            GoogleDirectoryUsePortalFallback = connectorOptions.Value.GoogleDirectoryUsePortalFallback,
            CreatePortalHistoryEntries = connectorOptions.Value.CreatePortalHistoryEntries,
            CreateActHistoryEntries = connectorOptions.Value.CreateActHistoryEntries,
            ActHistoryTypeId = connectorOptions.Value.ActHistoryTypeId,
            ActAttemptedHistoryTypeId = connectorOptions.Value.ActAttemptedHistoryTypeId,
            ActTranscriptHistoryTypeId = connectorOptions.Value.ActTranscriptHistoryTypeId,
            EnableRecordingTranscription = connectorOptions.Value.EnableRecordingTranscription,
            RecordingTranscriptionMode = connectorOptions.Value.RecordingTranscriptionMode,
            TranscriptionUploadEndpointUrl = connectorOptions.Value.TranscriptionUploadEndpointUrl,
            TranscriptionUploadApiKeyHeaderName = connectorOptions.Value.TranscriptionUploadApiKeyHeaderName,
            TranscriptionUploadApiKey = connectorOptions.Value.TranscriptionUploadApiKey,
            TranscriptionIncludedMinutesPerDay = IncludedTranscriptionMinutesPerDay,
            TranscriptionExtraMinutesPerDay = connectorOptions.Value.TranscriptionExtraMinutesPerDay,
            MistralBaseUrl = connectorOptions.Value.MistralBaseUrl,
            MistralApiKey = connectorOptions.Value.MistralApiKey,
            MistralTranscriptionModel = connectorOptions.Value.MistralTranscriptionModel,
            MistralTextModel = connectorOptions.Value.MistralTextModel,
            MistralLanguage = connectorOptions.Value.MistralLanguage,
            MistralCreateSummary = connectorOptions.Value.MistralCreateSummary,
            MistralSummaryPrompt = connectorOptions.Value.MistralSummaryPrompt,
            MistralSmoothTranscript = connectorOptions.Value.MistralSmoothTranscript,
            MistralSmoothingPrompt = connectorOptions.Value.MistralSmoothingPrompt
        };

        // The path is resolved once. Every later read, write and quarantine move uses this fixed
        // value.
        SettingsFilePath = ResolveSettingsFilePath(siteOptions.Value.SettingsFilePath);
    }

    public string SettingsFilePath { get; }

    /// <summary>
    /// The delegate passes all three arguments through unchanged. The last two default to null when
    /// the constructor calls it.
    /// </summary>
    internal static string ResolveSettingsFilePath(
        string? configuredSettingsFilePath,
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => ConnectorStoragePaths.ResolveSettingsFilePath(
            configuredSettingsFilePath,
            appBaseDirectory,
            localApplicationDataPath);

    /// <summary>
    /// Uses double-checked locking. The first caller loads the file under the semaphore, and later
    /// callers return the cached instance without waiting.
    /// </summary>
    public async Task<ConnectorSettings> GetAsync(CancellationToken cancellationToken)
    {
        // This read happens outside the semaphore. Once _cached is set, no caller blocks again
        // until the process restarts.
        if (_cached is not null)
        {
            return _cached;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The check is repeated because another caller may have finished loading while this
            // one waited for the semaphore.
            if (_cached is not null)
            {
                return _cached;
            }

            // Loading can write the file, for example defaults, migrations or corrupt-file
            // recovery. That is one reason it runs inside the semaphore.
            _cached = await LoadSettingsAsync(cancellationToken);
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the normalized settings that were actually written, which can differ from the input.
    /// Callers should use the returned value and not their original object.
    /// </summary>
    public async Task<ConnectorSettings> SaveAsync(ConnectorSettings settings, CancellationToken cancellationToken)
    {
        // This runs before the semaphore is taken because ResolveActiveSipMirrorAsync calls
        // GetAsync, which takes the same non-reentrant semaphore. Doing it inside would deadlock.
        var normalized = Normalize(await ResolveActiveSipMirrorAsync(settings, cancellationToken));

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Building the document can also shrink _undecryptableSecrets when newly entered
            // secrets replace old ones. That must happen under the semaphore.
            var document = BuildSettingsDocument(normalized, out var protectionFailures);
            // If the write throws, the exception escapes before _cached is updated, so the cache
            // keeps the last settings that were written successfully.
            await WriteSettingsDocumentAtomicAsync(document, cancellationToken);

            _cached = normalized;
            _logger.LogInformation("Connector settings saved to {SettingsFilePath}.", SettingsFilePath);
            // A secret whose encryption failed under both DPAPI scopes was left in plaintext in
            // the settings node. Only the secret keys are logged, never their values.
            if (protectionFailures.Count > 0)
            {
                _logger.LogWarning(
                    "Connector settings fallback to plaintext for {FailureCount} secret(s): {FailedSecrets}.",
                    protectionFailures.Count,
                    string.Join(", ", protectionFailures.OrderBy(key => key, StringComparer.OrdinalIgnoreCase)));
            }
            // The autostart preference is applied only after a successful write. A failure there
            // is logged and does not undo the save.
            ApplyAutoStartPreference(normalized.RunOnStartup);
            return normalized;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Any exception from the autostart service is caught and logged as a warning, so callers never
    /// see it.
    /// </summary>
    public void ApplyAutoStartPreference(bool runOnStartup)
    {
        try
        {
            _autoStartService.Apply(runOnStartup);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Autostart-Einstellung konnte nicht angewendet werden.");
        }
    }

    /// <summary>
    /// Chooses one of four paths: missing file, blank file, wrapped document, or legacy flat
    /// settings. Every path returns normalized settings, and all but a current, fully encrypted
    /// document also rewrite the file.
    /// </summary>
    private async Task<ConnectorSettings> LoadSettingsAsync(CancellationToken cancellationToken)
    {
        // A missing file is created right away, so later loads take the document path.
        if (!File.Exists(SettingsFilePath))
        {
            _logger.LogInformation(
                "No connector settings file found. Writing defaults to {SettingsFilePath}.",
                SettingsFilePath);
            // The defaults are normalized first so that the file and the returned object hold the
            // same values.
            var normalizedDefaults = Normalize(_defaults);
            var defaultsDocument = BuildSettingsDocument(normalizedDefaults, out var protectionFailures);
            await WriteSettingsDocumentAtomicAsync(defaultsDocument, cancellationToken);
            if (protectionFailures.Count > 0)
            {
                _logger.LogWarning(
                    "Default connector settings fallback to plaintext for {FailureCount} secret(s): {FailedSecrets}.",
                    protectionFailures.Count,
                    string.Join(", ", protectionFailures.OrderBy(key => key, StringComparer.OrdinalIgnoreCase)));
            }
            return normalizedDefaults;
        }

        var content = await File.ReadAllTextAsync(SettingsFilePath, cancellationToken);
        // A file with only whitespace is treated like a missing one and overwritten with defaults.
        if (string.IsNullOrWhiteSpace(content))
        {
            var normalizedDefaults = Normalize(_defaults);
            await PersistSettingsDocumentAsync(normalizedDefaults, cancellationToken);
            return normalizedDefaults;
        }

        // This returns null for invalid JSON. For a legacy flat file it returns a document whose
        // Settings is null, so both cases fall through to the legacy path below.
        var document = TryDeserializeSettingsDocument(content);
        if (document?.Settings is not null)
        {
            // The decrypted secrets are written into this copy. The parsed document keeps its
            // stored form, and only its SchemaVersion and ProtectedSecrets are read afterwards.
            var settingsNode = (JsonObject)document.Settings.DeepClone();
            // This must be checked before the secrets are decrypted into the node, because
            // afterwards the decrypted values would look like plaintext. A file that fell back to
            // plaintext on an earlier save is rewritten on each load, which retries encryption.
            var requiresMigration = HasPlaintextSecrets(settingsNode);
            // A fresh dictionary is used for each load. It replaces _undecryptableSecrets only
            // when it has entries, so a clean load does not clear values already being carried
            // forward.
            var undecryptableSecrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ConnectorSettings loadedSettings;
            try
            {
                // A JsonException here means the settings node cannot be turned into
                // ConnectorSettings, for example a property with the wrong JSON type. In that case
                // the file is quarantined.
                loadedSettings = DeserializeDocumentSettings(settingsNode, document.ProtectedSecrets, undecryptableSecrets);
            }
            catch (JsonException exception)
            {
                return await RecoverCorruptSettingsFileAsync(exception, cancellationToken);
            }

            if (undecryptableSecrets.Count > 0)
            {
                // The affected secrets stay empty in the returned settings. The stored ciphertext
                // is kept so that BuildSettingsDocument can write it back unchanged on the next
                // save.
                _undecryptableSecrets = undecryptableSecrets;
                _logger.LogError(
                    "DPAPI-Entschlüsselung fehlgeschlagen für {FailureCount} Secret(s): {SecretKeys}. "
                    + "Die betroffenen Zugangsdaten sind in dieser Sitzung leer; die verschlüsselten Werte "
                    + "bleiben in der Settings-Datei erhalten. Häufige Ursache: Die Bridge läuft unter einem "
                    + "anderen Windows-Benutzerprofil als beim Speichern.",
                    undecryptableSecrets.Count,
                    string.Join(", ", undecryptableSecrets.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase)));
            }

            // Only documents below schema 3 holding exactly the old default are raised. A user who
            // set 7 days on schema 3 or later keeps that value.
            if (document.SchemaVersion < 3 && loadedSettings.AudioRetentionDays == LegacyDefaultAudioRetentionDays)
            {
                _logger.LogInformation(
                    "Audio-Aufbewahrung: alter Standard {Old} Tage wird auf neuen Standard {New} Tage angehoben.",
                    LegacyDefaultAudioRetentionDays,
                    DefaultAudioRetentionDays);
                loadedSettings = loadedSettings with { AudioRetentionDays = DefaultAudioRetentionDays };
            }
            // This check runs on every load, regardless of schema version. Any vision model whose
            // trimmed name starts with this prefix, in any case, is replaced by
            // DefaultVisionModel.
            if (loadedSettings.MistralVisionModel?.Trim().StartsWith("pixtral-12b", StringComparison.OrdinalIgnoreCase) == true)
            {
                _logger.LogInformation(
                    "Vision-Modell {Old} ist abgekündigt und wird auf {New} umgestellt.",
                    loadedSettings.MistralVisionModel,
                    DefaultVisionModel);
                loadedSettings = loadedSettings with { MistralVisionModel = DefaultVisionModel };
            }
            // The old default URL is compared after removing trailing slashes. It is cleared only
            // when username and database are both blank, so a configured Act web API connection
            // keeps its URL.
            if (document.SchemaVersion < CurrentDocumentSchemaVersion)
            {
                if (string.Equals(
                        loadedSettings.ActWebApiBaseUrl?.TrimEnd('/'),
                        LegacyDefaultActWebApiBaseUrl,
                        StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrWhiteSpace(loadedSettings.ActWebApiUsername)
                    && string.IsNullOrWhiteSpace(loadedSettings.ActWebApiDatabase))
                {
                    _logger.LogInformation(
                        "Act!-Web-API: unbenutzte Auslieferungs-URL wird entfernt.");
                    loadedSettings = loadedSettings with { ActWebApiBaseUrl = string.Empty };
                }
            }

            // Normalization runs after the migrations, so migrated values also pass through its
            // clamps and fallbacks.
            var normalized = Normalize(loadedSettings);
            // Old schemas and documents without a protectedSecrets section are rewritten in the
            // current encrypted format. PersistSettingsDocumentAsync also carries forward any
            // secrets that could not be decrypted.
            var secretProtectionNeedsMigration = document.SchemaVersion < CurrentDocumentSchemaVersion
                || document.ProtectedSecrets is null;
            if (requiresMigration || secretProtectionNeedsMigration)
            {
                _logger.LogInformation(
                    "Migrating connector settings to encrypted schema v{SchemaVersion}.",
                    CurrentDocumentSchemaVersion);
                await PersistSettingsDocumentAsync(normalized, cancellationToken);
            }

            return normalized;
        }

        // Legacy files are plain serialized ConnectorSettings with no wrapper and no encryption.
        // They are always rewritten in the current format after loading.
        ConnectorSettings legacySettings;
        try
        {
            // The JSON literal null deserializes to null, so the raw defaults are used. They are
            // normalized just below.
            legacySettings = JsonSerializer.Deserialize<ConnectorSettings>(content, SerializerOptions) ?? _defaults;
        }
        catch (JsonException exception)
        {
            return await RecoverCorruptSettingsFileAsync(exception, cancellationToken);
        }
        // Legacy files have no schema version, so the retention migration applies whenever the
        // value equals the old default.
        if (legacySettings.AudioRetentionDays == LegacyDefaultAudioRetentionDays)
        {
            legacySettings = legacySettings with { AudioRetentionDays = DefaultAudioRetentionDays };
        }
        var normalizedLegacy = Normalize(legacySettings);
        _logger.LogInformation(
            "Migrating legacy plaintext connector settings to encrypted schema v{SchemaVersion}.",
            CurrentDocumentSchemaVersion);
        await PersistSettingsDocumentAsync(normalizedLegacy, cancellationToken);
        return normalizedLegacy;
    }

    /// <summary>
    /// Makes every field safe to use. Strings are trimmed with fallbacks, numbers are clamped, and
    /// choices are limited to known values. The root SIP fields and the profile list are also made
    /// consistent: the root fields are written into the active profile, the profiles are
    /// normalized, and the root fields are then copied back from the normalized active profile.
    /// Calling Normalize twice gives the same result as calling it once.
    /// </summary>
    private static ConnectorSettings Normalize(ConnectorSettings settings)
    {
        var normalizedTenant = ConnectorSettings.NormalizeTenantIdentifier(settings.TenantIdentifier);
        // The root SIP fields form a candidate profile for the active id. It acts both as the data
        // written into the list and as the fallback for blank profile fields.
        var sourceProfile = new MicroSipProfileSettings
        {
            ProfileId = settings.ActiveMicroSipProfileId,
            AccountId = 1,
            SipProvider = settings.SipProvider,
            SipProviderPresetId = settings.SipProviderPresetId,
            SipServer = settings.SipServer,
            SipDomain = settings.SipDomain,
            SipUsername = settings.SipUsername,
            SipAuthId = settings.SipAuthId,
            SipPassword = settings.SipPassword,
            SipDisplayName = settings.SipDisplayName,
            SipProxy = settings.SipProxy,
            SipTransport = settings.SipTransport,
            SipVoicemailNumber = settings.SipVoicemailNumber
        };
        // This uses its own empty id set, so the fallback's id never takes an id away from
        // profiles in the real list. Passing null as the fallback means blank fields stay blank or
        // take built-in defaults.
        var normalizedFallbackProfile = NormalizeMicroSipProfile(sourceProfile, 1, null, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        // Aktives Profil zuerst mit den globalen Root-Feldern synchronisieren,
        // damit Root-Felder und Profilliste nach der Normalisierung nicht
        // auseinanderlaufen.
        var synchronizedProfiles = SynchronizeActiveMicroSipProfile(
            settings.MicroSipProfiles,
            settings.ActiveMicroSipProfileId,
            sourceProfile);
        // Profiles are numbered from position 1. AccountId becomes the position and ids are
        // deduplicated, so the list order decides which duplicate keeps its id.
        var normalizedProfiles = NormalizeMicroSipProfiles(synchronizedProfiles, normalizedFallbackProfile);
        // If the requested id does not match any id after normalization, the first profile becomes
        // active. The root SIP fields below are then copied from that profile.
        var activeProfile = ResolveActiveMicroSipProfile(settings.ActiveMicroSipProfileId, normalizedProfiles);
        // The limiter is clamped first because it bounds the target. Since the limiter is at least
        // 35, the target's upper bound is at least 30, which is above the lower bound of 15, so
        // Math.Clamp never gets an inverted range. For example, a limiter of 40 and a target of 50
        // give a target of 35.
        var resolvedLimiterPercent = Math.Clamp(settings.ActiveLevelControlLimiterPercent, 35, 98);
        var resolvedTargetPercent = Math.Clamp(settings.ActiveLevelControlTargetPercent, 15, resolvedLimiterPercent - 5);
        // The maximum gain is independent of the other two values and is kept between 100 and 400
        // percent.
        var resolvedMaxGainPercent = Math.Clamp(settings.ActiveLevelControlMaxGainPercent, 100, 400);

        // The object is built anew with every property set. A new property on ConnectorSettings
        // that is not listed here falls back to its initializer value on every load and save.
        return new ConnectorSettings
        {
            PortalBaseUrl = string.IsNullOrWhiteSpace(settings.PortalBaseUrl)
                ? "https://portal.example"
                : settings.PortalBaseUrl.Trim(),
            TenantIdentifier = normalizedTenant,
            ClientId = ConnectorSettings.NormalizeClientId(settings.ClientId),
            PreferredCallClient = DesktopCallClientKinds.Normalize(settings.PreferredCallClient),
            MicroSipExecutablePath = settings.MicroSipExecutablePath?.Trim() ?? string.Empty,
            ThreeCxExecutablePath = settings.ThreeCxExecutablePath?.Trim() ?? string.Empty,
            ThreeCxDialUriTemplate = NormalizeDialUriTemplate(settings.ThreeCxDialUriTemplate),
            WindowsTapiLineName = settings.WindowsTapiLineName?.Trim() ?? string.Empty,
            AutoStartClient = settings.AutoStartClient,
            EmitSampleEventOnStartup = settings.EmitSampleEventOnStartup,
            PollIntervalSeconds = Math.Clamp(settings.PollIntervalSeconds, 1, 300),
            ApiKeyHeaderName = string.IsNullOrWhiteSpace(settings.ApiKeyHeaderName) ? "X-Connector-ApiKey" : settings.ApiKeyHeaderName.Trim(),
            ApiKey = settings.ApiKey?.Trim() ?? string.Empty,
            TestPhoneNumber = NormalizeTestPhoneNumber(settings.TestPhoneNumber),
            StartMinimized = settings.StartMinimized,
            MicroSipLanguagePresetId = string.IsNullOrWhiteSpace(settings.MicroSipLanguagePresetId) ? "default" : settings.MicroSipLanguagePresetId.Trim().ToLowerInvariant(),
            ActiveMicroSipProfileId = activeProfile.ProfileId,
            MicroSipProfiles = normalizedProfiles,
            SipProvider = activeProfile.SipProvider,
            SipProviderPresetId = activeProfile.SipProviderPresetId,
            SipServer = activeProfile.SipServer,
            SipDomain = activeProfile.SipDomain,
            SipUsername = activeProfile.SipUsername,
            SipAuthId = activeProfile.SipAuthId,
            SipPassword = activeProfile.SipPassword,
            SipDisplayName = activeProfile.SipDisplayName,
            SipProxy = activeProfile.SipProxy,
            SipTransport = activeProfile.SipTransport,
            SipVoicemailNumber = activeProfile.SipVoicemailNumber,
            EnableCallRecording = settings.EnableCallRecording,
            ForwardCallRecordingsToPortal = settings.ForwardCallRecordingsToPortal,
            RecordingConsentConfirmed = settings.RecordingConsentConfirmed,
            MicroSipAudioRingDeviceId = NormalizeDeviceId(settings.MicroSipAudioRingDeviceId),
            MicroSipAudioOutputDeviceId = NormalizeDeviceId(settings.MicroSipAudioOutputDeviceId),
            MicroSipAudioInputDeviceId = NormalizeDeviceId(settings.MicroSipAudioInputDeviceId),
            PreferLormeVioWaveMapperDevices = settings.PreferLormeVioWaveMapperDevices,
            EnableLormeVioManagedRecording = settings.EnableLormeVioManagedRecording,
            EnableCustomRingingSignal = settings.EnableCustomRingingSignal,
            CustomRingingSignalDeviceId = NormalizeDeviceId(settings.CustomRingingSignalDeviceId),
            CustomRingingSignalVolumePercent = Math.Clamp(settings.CustomRingingSignalVolumePercent, 0, 100),
            CustomRingingSignalPattern = settings.CustomRingingSignalPattern,
            EnableOpticalOnlySignalingOnActiveAudio = settings.EnableOpticalOnlySignalingOnActiveAudio,
            AcousticSuppressionSourceProcessNames = NormalizeAcousticSuppressionSourceProcessNames(settings.AcousticSuppressionSourceProcessNames),
            EnableActiveLevelControl = settings.EnableActiveLevelControl,
            ActiveLevelControlTargetPercent = resolvedTargetPercent,
            ActiveLevelControlMaxGainPercent = resolvedMaxGainPercent,
            ActiveLevelControlLimiterPercent = resolvedLimiterPercent,
            EnableMicrophoneBridge = settings.EnableMicrophoneBridge,
            MicrophoneBridgeInputDeviceId = NormalizeDeviceId(settings.MicrophoneBridgeInputDeviceId),
            MicrophoneBridgeOutputDeviceId = NormalizeDeviceId(settings.MicrophoneBridgeOutputDeviceId),
            EnableAudioWatchdog = settings.EnableAudioWatchdog,
            AudioWatchdogPollIntervalSeconds = Math.Clamp(settings.AudioWatchdogPollIntervalSeconds, 1, 15),
            EnableConsentPromptPlayback = settings.EnableConsentPromptPlayback,
            EnableRecordingConsentCheck = settings.EnableRecordingConsentCheck,
            RecordingConsentPrompt = NormalizeRecordingConsentPrompt(settings.RecordingConsentPrompt),
            CallRecordingDirectory = settings.CallRecordingDirectory?.Trim() ?? string.Empty,
            CallRecordingFormat = NormalizeRecordingFormat(settings.CallRecordingFormat),
            SyncContactsToMicroSip = settings.SyncContactsToMicroSip,
            ContactSyncIntervalMinutes = Math.Clamp(settings.ContactSyncIntervalMinutes, 1, 1440),
            ProtocolDefaultTargets = NormalizeTargetList(settings.ProtocolDefaultTargets, "portal"),
            FollowUpDefaultTargets = NormalizeTargetList(settings.FollowUpDefaultTargets, "portal"),
            AppendSipDomainOnDial = settings.AppendSipDomainOnDial,
            ConvertInternationalToNational = settings.ConvertInternationalToNational,
            NationalCountryCode = new string((settings.NationalCountryCode ?? "49").Trim().Where(char.IsDigit).Take(4).ToArray()) is { Length: > 0 } cc ? cc : "49",
            DialOutPrefix = new string((settings.DialOutPrefix ?? string.Empty).Trim().Where(c => char.IsDigit(c) || c == '#' || c == '*').Take(4).ToArray()),
            DialOutPrefixMinNumberLength = Math.Clamp(settings.DialOutPrefixMinNumberLength, 0, 15),
            ContactSyncMaxItems = Math.Clamp(settings.ContactSyncMaxItems, 10, 25000),
            ContactSyncMaxItemsPortal = ClampPerSourceSyncLimit(settings.ContactSyncMaxItemsPortal),
            ContactSyncMaxItemsActLocal = ClampPerSourceSyncLimit(settings.ContactSyncMaxItemsActLocal),
            ContactSyncMaxItemsActWeb = ClampPerSourceSyncLimit(settings.ContactSyncMaxItemsActWeb),
            ContactSyncMaxItemsOutlook = ClampPerSourceSyncLimit(settings.ContactSyncMaxItemsOutlook),
            ContactSyncMaxItemsGoogle = ClampPerSourceSyncLimit(settings.ContactSyncMaxItemsGoogle),
            ContactSyncQuery = string.IsNullOrWhiteSpace(settings.ContactSyncQuery) ? "*" : settings.ContactSyncQuery.Trim(),
            ContactSyncDirectorySource = NormalizeContactSyncDirectorySource(settings.ContactSyncDirectorySource, normalizedTenant),
            EnableIncomingCallOverlay = settings.EnableIncomingCallOverlay,
            IncomingCallOverlayDurationSeconds = Math.Clamp(settings.IncomingCallOverlayDurationSeconds, 3, 30),
            UiTheme = UiThemeCatalog.Normalize(settings.UiTheme),
            ActSdkAssemblyPath = NormalizeActSdkAssemblyPath(settings.ActSdkAssemblyPath),
            ActPadFilePath = NormalizeActPadFilePath(settings.ActPadFilePath),
            ActSdkDatabase = settings.ActSdkDatabase?.Trim() ?? string.Empty,
            ActSdkUsername = settings.ActSdkUsername?.Trim() ?? string.Empty,
            ActSdkPassword = settings.ActSdkPassword?.Trim() ?? string.Empty,
            ActSdkPreferredTypeName = settings.ActSdkPreferredTypeName?.Trim() ?? string.Empty,
            ActExecutablePath = NormalizeActExecutablePath(settings.ActExecutablePath),
            AutoStartActOnIncomingCall = settings.AutoStartActOnIncomingCall,
            ActWebApiBaseUrl = NormalizeActWebApiBaseUrl(settings.ActWebApiBaseUrl),
            ActWebApiDatabase = settings.ActWebApiDatabase?.Trim() ?? string.Empty,
            ActWebApiUsername = settings.ActWebApiUsername?.Trim() ?? string.Empty,
            ActWebApiPassword = settings.ActWebApiPassword?.Trim() ?? string.Empty,
            OutlookDirectoryEndpointPath = NormalizeCloudDirectoryEndpointPath(settings.OutlookDirectoryEndpointPath),
            OutlookDirectorySourceToken = NormalizeCloudDirectorySourceToken(settings.OutlookDirectorySourceToken, "outlook"),
            OutlookDirectoryUsePortalFallback = settings.OutlookDirectoryUsePortalFallback,
            GoogleDirectoryEndpointPath = NormalizeCloudDirectoryEndpointPath(settings.GoogleDirectoryEndpointPath),
            GoogleDirectorySourceToken = NormalizeCloudDirectorySourceToken(settings.GoogleDirectorySourceToken, "google"),
            GoogleDirectoryUsePortalFallback = settings.GoogleDirectoryUsePortalFallback,
            CreatePortalHistoryEntries = settings.CreatePortalHistoryEntries,
            CreateActHistoryEntries = settings.CreateActHistoryEntries,
            ActHistoryTypeId = NormalizeHistoryTypeId(settings.ActHistoryTypeId, 1),
            ActAttemptedHistoryTypeId = NormalizeHistoryTypeId(settings.ActAttemptedHistoryTypeId, 0),
            ActTranscriptHistoryTypeId = NormalizeHistoryTypeId(
                settings.ActTranscriptHistoryTypeId,
                NormalizeHistoryTypeId(settings.ActHistoryTypeId, 1)),
            EnableRecordingTranscription = settings.EnableRecordingTranscription,
            RecordingTranscriptionMode = RecordingTranscriptionModes.Normalize(settings.RecordingTranscriptionMode),
            TranscriptionUploadEndpointUrl = NormalizeTranscriptionUploadEndpointUrl(settings.TranscriptionUploadEndpointUrl),
            TranscriptionUploadApiKeyHeaderName = NormalizeTranscriptionUploadApiKeyHeaderName(settings.TranscriptionUploadApiKeyHeaderName),
            TranscriptionUploadApiKey = settings.TranscriptionUploadApiKey?.Trim() ?? string.Empty,
            TranscriptionIncludedMinutesPerDay = IncludedTranscriptionMinutesPerDay,
            TranscriptionExtraMinutesPerDay = Math.Clamp(settings.TranscriptionExtraMinutesPerDay, 0, 10080),
            TranscriptionCacheEnabled = settings.TranscriptionCacheEnabled,
            TranscriptionCacheTtlDays = Math.Min(3650, settings.TranscriptionCacheTtlDays),
            AudioRetentionDays = Math.Clamp(settings.AudioRetentionDays, 0, 3650),
            PhoneNumberFormatProfile = settings.PhoneNumberFormatProfile,
            PhoneDefaultCountryCode = settings.PhoneDefaultCountryCode,
            ActContactPhoneFields = settings.ActContactPhoneFields,
            ActCompanyPhoneFields = settings.ActCompanyPhoneFields,
            ActiveContactSourceProfiles = settings.ActiveContactSourceProfiles,
            ContactSourceProfiles = settings.ContactSourceProfiles ?? [],
            ActMeetingHistoryTypeId = settings.ActMeetingHistoryTypeId,
            MeetingRecordingDirectory = settings.MeetingRecordingDirectory?.Trim() ?? string.Empty,
            MeetingRecorderLoopbackDeviceId = settings.MeetingRecorderLoopbackDeviceId,
            MeetingRecorderMicrophoneDeviceId = settings.MeetingRecorderMicrophoneDeviceId,
            OfferLanguage = settings.OfferLanguage,
            OfferPrompt = settings.OfferPrompt,
            OfferCustomProducts = settings.OfferCustomProducts,
            OfferCompanyName = settings.OfferCompanyName,
            OfferCompanyAddress = settings.OfferCompanyAddress,
            OfferCompanyPhone = settings.OfferCompanyPhone,
            OfferCompanyEmail = settings.OfferCompanyEmail,
            OfferPaymentTerms = settings.OfferPaymentTerms,
            OfferValidityDays = settings.OfferValidityDays,
            ScreenCaptureDirectory = settings.ScreenCaptureDirectory?.Trim() ?? string.Empty,
            ScreenCaptureRetentionDays = Math.Clamp(settings.ScreenCaptureRetentionDays, 0, 3650),
            ScreenshotFormat = string.Equals(settings.ScreenshotFormat?.Trim(), "png", StringComparison.OrdinalIgnoreCase)
                ? "png"
                : "jpeg",
            ScreenshotJpegQuality = Math.Clamp(settings.ScreenshotJpegQuality, 1, 100),
            CopyScreenshotToClipboard = settings.CopyScreenshotToClipboard,
            ScreenRecordingVideoBitrateKbps = Math.Clamp(settings.ScreenRecordingVideoBitrateKbps, 250, 50000),
            ScreenRecordingFrameRate = Math.Clamp(settings.ScreenRecordingFrameRate, 1, 60),
            ScreenCaptureUploadEndpointUrl = settings.ScreenCaptureUploadEndpointUrl?.Trim() ?? string.Empty,
            ScreenCaptureUploadApiKeyHeaderName = string.IsNullOrWhiteSpace(settings.ScreenCaptureUploadApiKeyHeaderName)
                ? "X-Api-Key"
                : settings.ScreenCaptureUploadApiKeyHeaderName.Trim(),
            ScreenCaptureUploadApiKey = settings.ScreenCaptureUploadApiKey?.Trim() ?? string.Empty,
            MistralVisionModel = NormalizeMistralModel(settings.MistralVisionModel, DefaultVisionModel),
            ScreenshotAnalysisPrompt = string.IsNullOrWhiteSpace(settings.ScreenshotAnalysisPrompt)
                ? new ConnectorSettings().ScreenshotAnalysisPrompt
                : settings.ScreenshotAnalysisPrompt.Trim(),
            EnableScreenCaptureHotkey = settings.EnableScreenCaptureHotkey,
            ScreenCaptureHotkey = string.IsNullOrWhiteSpace(settings.ScreenCaptureHotkey)
                ? new ConnectorSettings().ScreenCaptureHotkey
                : settings.ScreenCaptureHotkey.Trim(),
            ScreenMagnifierRadius = settings.ScreenMagnifierRadius <= 0
                ? 0
                : Math.Clamp(settings.ScreenMagnifierRadius, 40, 200),
            MistralBaseUrl = NormalizeMistralBaseUrl(settings.MistralBaseUrl),
            MistralApiKey = settings.MistralApiKey?.Trim() ?? string.Empty,
            MistralTranscriptionModel = NormalizeMistralModel(settings.MistralTranscriptionModel, "voxtral-mini-latest"),
            MistralTextModel = NormalizeMistralModel(settings.MistralTextModel, DefaultVisionModel),
            MistralLanguage = NormalizeMistralLanguage(settings.MistralLanguage),
            MistralCreateSummary = settings.MistralCreateSummary,
            MistralSummaryPrompt = NormalizeMistralPrompt(
                settings.MistralSummaryPrompt,
                "Fasse das folgende Gespräch stichpunktartig auf Deutsch zusammen. Liefere 4 bis 8 knappe Bulletpoints, " +
                "jede Zeile beginnt mit '- ' (Bindestrich + Leerzeichen). Keine Einleitung, kein Schlusssatz, keine " +
                "Meta-Kommentare. Erfinde nichts, nur Fakten aus dem Transkript."),
            MistralSmoothTranscript = settings.MistralSmoothTranscript,
            MistralSmoothingPrompt = NormalizeMistralPrompt(
                settings.MistralSmoothingPrompt,
                "Du korrigierst ein Gespraechstranskript auf Deutsch. Glaette den Text, korrigiere offensichtliche Erkennungsfehler, aendere aber keine Fakten und erfinde nichts."),
            EnableUnknownNumberResearch = settings.EnableUnknownNumberResearch,
            UnknownNumberResearchAutoRun = settings.UnknownNumberResearchAutoRun,
            NumberResearchApiKey = settings.NumberResearchApiKey?.Trim() ?? string.Empty,
            NumberResearchSearchEngineId = settings.NumberResearchSearchEngineId?.Trim() ?? string.Empty,
            GoogleOAuthClientId = settings.GoogleOAuthClientId?.Trim() ?? string.Empty,
            GoogleOAuthClientSecret = settings.GoogleOAuthClientSecret?.Trim() ?? string.Empty,
            MicrosoftOAuthClientId = settings.MicrosoftOAuthClientId?.Trim() ?? string.Empty,
            WizardState = settings.WizardState ?? new ConnectorWizardState(),
            InterfaceLanguage = NormalizeInterfaceLanguage(settings.InterfaceLanguage),
            UiLanguage = NormalizeInterfaceLanguage(settings.UiLanguage),
            LastContactSyncAt = settings.LastContactSyncAt ?? string.Empty,
            LastContactSyncSuccess = settings.LastContactSyncSuccess,
            LastContactSyncMessage = settings.LastContactSyncMessage ?? string.Empty,
            LastContactSyncCount = settings.LastContactSyncCount,
            LastContactSyncSources = settings.LastContactSyncSources ?? string.Empty,
            TermsAccepted = settings.TermsAccepted,
            TermsAcceptedAt = settings.TermsAcceptedAt ?? string.Empty,
            TermsAcceptedBy = settings.TermsAcceptedBy ?? string.Empty,
            TermsVersion = settings.TermsVersion ?? string.Empty,
            PortalProvisioningAppliedVersion = settings.PortalProvisioningAppliedVersion,
            PortalProvisioningAppliedAt = settings.PortalProvisioningAppliedAt,
            PortalProvisioningPortalUser = settings.PortalProvisioningPortalUser,
            RunOnStartup = settings.RunOnStartup,
            EnableAutoUpdateNotifications = settings.EnableAutoUpdateNotifications,
            EnableMicroSipAutoUpdate = settings.EnableMicroSipAutoUpdate,
            MicroSipUpdateCheckIntervalDays = Math.Clamp(settings.MicroSipUpdateCheckIntervalDays, 1, 365),
            DisableMicroSipOwnUpdateCheck = settings.DisableMicroSipOwnUpdateCheck
        };
    }

    /// <summary>
    /// Keeps the primary language subtag and allows only four values. For example, "EN-us" becomes
    /// "en", "es" becomes "de", and blank becomes "de".
    /// </summary>
    private static string NormalizeInterfaceLanguage(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized))
        {
            return "de";
        }

        var dashIndex = normalized.IndexOf('-');
        // A dash at index 0 is not cut, so "-en" stays as it is and then fails the check below,
        // which gives "de".
        if (dashIndex > 0)
        {
            normalized = normalized[..dashIndex];
        }

        return normalized is "de" or "en" or "fr" or "it" ? normalized : "de";
    }

    /// <summary>
    /// Trims the value. A blank value becomes empty, and the one listed sample number is also
    /// replaced by empty.
    /// </summary>
    private static string NormalizeTestPhoneNumber(string? value)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        // Historischer Default-Wert aus ConnectorOptions — wird beim Load wie
        // beim Save als "nicht gesetzt" behandelt, damit die Cloud-Verteilung
        // den Testbutton nicht mit einer Beispielnummer vorbelegt.
        if (string.Equals(normalized, "+49301234567", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        return normalized;
    }

    private static string NormalizeTranscriptionUploadEndpointUrl(string? value)
        => value?.Trim() ?? string.Empty;

    /// <summary>
    /// Decides whether the root SIP fields or the active profile in the list carry the user's edit.
    /// It compares both with the currently loaded settings so that a change made on either side
    /// survives Normalize, which otherwise lets the root fields win. Without a profile list, or
    /// without a matching active profile before and after, the settings are returned unchanged.
    /// </summary>
    private async Task<ConnectorSettings> ResolveActiveSipMirrorAsync(
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        var incomingProfiles = settings.MicroSipProfiles;
        if (incomingProfiles is null || incomingProfiles.Count <= 0)
        {
            return settings;
        }

        ConnectorSettings previous;
        try
        {
            // This may load the file if nothing is cached yet. If the load fails, the root fields
            // simply keep priority.
            previous = await GetAsync(cancellationToken);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Vorzustand für die SIP-Spiegelung nicht lesbar — Root-Felder behalten Vorrang.");
            return settings;
        }

        var activeProfileId = settings.ActiveMicroSipProfileId?.Trim() ?? string.Empty;
        // An empty active id makes FindProfile take the first profile on both sides. Otherwise
        // both lists must contain that id.
        var incomingActive = FindProfile(incomingProfiles, activeProfileId);
        var previousActive = FindProfile(previous.MicroSipProfiles, activeProfileId);
        if (incomingActive is null || previousActive is null)
        {
            return settings;
        }

        // Only the eleven root SIP fields are replaced. The profile list itself is passed on
        // unchanged to Normalize.
        return settings with
        {
            SipProvider = ResolveSyncedField(settings.SipProvider, previous.SipProvider, incomingActive.SipProvider, previousActive.SipProvider),
            SipProviderPresetId = ResolveSyncedField(settings.SipProviderPresetId, previous.SipProviderPresetId, incomingActive.SipProviderPresetId, previousActive.SipProviderPresetId),
            SipServer = ResolveSyncedField(settings.SipServer, previous.SipServer, incomingActive.SipServer, previousActive.SipServer),
            SipDomain = ResolveSyncedField(settings.SipDomain, previous.SipDomain, incomingActive.SipDomain, previousActive.SipDomain),
            SipUsername = ResolveSyncedField(settings.SipUsername, previous.SipUsername, incomingActive.SipUsername, previousActive.SipUsername),
            SipAuthId = ResolveSyncedField(settings.SipAuthId, previous.SipAuthId, incomingActive.SipAuthId, previousActive.SipAuthId),
            SipPassword = ResolveSyncedField(settings.SipPassword, previous.SipPassword, incomingActive.SipPassword, previousActive.SipPassword),
            SipDisplayName = ResolveSyncedField(settings.SipDisplayName, previous.SipDisplayName, incomingActive.SipDisplayName, previousActive.SipDisplayName),
            SipProxy = ResolveSyncedField(settings.SipProxy, previous.SipProxy, incomingActive.SipProxy, previousActive.SipProxy),
            SipTransport = ResolveSyncedField(settings.SipTransport, previous.SipTransport, incomingActive.SipTransport, previousActive.SipTransport),
            SipVoicemailNumber = ResolveSyncedField(settings.SipVoicemailNumber, previous.SipVoicemailNumber, incomingActive.SipVoicemailNumber, previousActive.SipVoicemailNumber)
        };
    }

    // Ein geändertes Root-Feld hat Vorrang; sonst gewinnt ein im aktiven Profil
    // geänderter Wert, andernfalls bleibt der Root-Wert.
    internal static string ResolveSyncedField(
        string? incomingRoot,
        string? previousRoot,
        string? incomingProfile,
        string? previousProfile)
    {
        // Null counts as empty, and comparison is case-sensitive. For example, with a previous
        // root "a" and previous profile "a", an incoming root "a" and incoming profile "b" gives
        // "b". An incoming root "c" gives "c" whatever the profile holds.
        var root = incomingRoot ?? string.Empty;
        if (!string.Equals(root, previousRoot ?? string.Empty, StringComparison.Ordinal))
        {
            return root;
        }

        var profile = incomingProfile ?? string.Empty;
        if (!string.Equals(profile, previousProfile ?? string.Empty, StringComparison.Ordinal))
        {
            return profile;
        }

        return root;
    }

    /// <summary>
    /// Returns null for a missing or empty list, and also when the id is set but matches no
    /// profile. Matching ignores case, but the id is not trimmed here.
    /// </summary>
    private static MicroSipProfileSettings? FindProfile(
        IReadOnlyCollection<MicroSipProfileSettings>? profiles,
        string activeProfileId)
    {
        if (profiles is null || profiles.Count <= 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(activeProfileId))
        {
            return profiles.FirstOrDefault(profile =>
                string.Equals(profile.ProfileId, activeProfileId, StringComparison.OrdinalIgnoreCase));
        }

        // A blank id selects the first profile in enumeration order.
        return profiles.First();
    }

    // Überträgt die Root-SIP-Felder in das aktive Profil der Liste; ein leeres
    // SIP-Passwort übernimmt das bisher im Profil gespeicherte Passwort.
    private static IReadOnlyCollection<MicroSipProfileSettings> SynchronizeActiveMicroSipProfile(
        IReadOnlyCollection<MicroSipProfileSettings>? rawProfiles,
        string activeProfileId,
        MicroSipProfileSettings editedActiveProfile)
    {
        if (rawProfiles is null || rawProfiles.Count <= 0)
        {
            // Keine Profilliste vorhanden — das bearbeitete Profil wird zum
            // einzigen Eintrag.
            return [editedActiveProfile];
        }

        // The list is copied so that the caller's collection is not changed. Only the active entry
        // is replaced.
        var profileList = rawProfiles.ToList();
        var normalizedActiveProfileId = activeProfileId?.Trim() ?? string.Empty;
        // The active entry is found by trimmed id, ignoring case. A blank id or an id with no
        // match falls back to index 0.
        var activeIndex = string.IsNullOrWhiteSpace(normalizedActiveProfileId)
            ? 0
            : profileList.FindIndex(p => string.Equals(p.ProfileId, normalizedActiveProfileId, StringComparison.OrdinalIgnoreCase));
        if (activeIndex < 0)
        {
            activeIndex = 0;
        }

        // The existing entry keeps its ProfileId and AccountId. Every SIP field comes from the
        // edited profile, except that a blank password keeps the stored one. This lets a password
        // that is never returned to the editor survive a save.
        var source = profileList[activeIndex];
        profileList[activeIndex] = new MicroSipProfileSettings
        {
            ProfileId = string.IsNullOrWhiteSpace(source.ProfileId) ? editedActiveProfile.ProfileId : source.ProfileId,
            AccountId = source.AccountId,
            SipProvider = editedActiveProfile.SipProvider,
            SipProviderPresetId = editedActiveProfile.SipProviderPresetId,
            SipServer = editedActiveProfile.SipServer,
            SipDomain = editedActiveProfile.SipDomain,
            SipUsername = editedActiveProfile.SipUsername,
            SipAuthId = editedActiveProfile.SipAuthId,
            SipPassword = string.IsNullOrWhiteSpace(editedActiveProfile.SipPassword)
                ? source.SipPassword
                : editedActiveProfile.SipPassword,
            SipDisplayName = editedActiveProfile.SipDisplayName,
            SipProxy = editedActiveProfile.SipProxy,
            SipTransport = editedActiveProfile.SipTransport,
            SipVoicemailNumber = editedActiveProfile.SipVoicemailNumber
        };
        return profileList;
    }

    private static string NormalizeTranscriptionUploadApiKeyHeaderName(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? "X-Api-Key" : normalized;
    }

    /// <summary>
    /// An empty or null list is replaced by the fallback profile alone, so the result always has at
    /// least one profile. ResolveActiveMicroSipProfile relies on this when it calls First.
    /// </summary>
    private static IReadOnlyCollection<MicroSipProfileSettings> NormalizeMicroSipProfiles(
        IReadOnlyCollection<MicroSipProfileSettings>? rawProfiles,
        MicroSipProfileSettings fallbackProfile)
    {
        var normalizedProfiles = new List<MicroSipProfileSettings>();
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var sourceProfiles = rawProfiles is { Count: > 0 }
            ? rawProfiles
            : [fallbackProfile];

        // Positions are 1-based and follow the order of the input. Each position becomes the
        // profile's AccountId and the last id candidate profile-{position}.
        var position = 1;
        foreach (var profile in sourceProfiles)
        {
            normalizedProfiles.Add(NormalizeMicroSipProfile(profile, position, fallbackProfile, usedIds));
            position++;
        }

        return normalizedProfiles;
    }

    /// <summary>
    /// Blank provider, preset, server, username and transport come from the fallback profile when
    /// one is given. Auth id falls back to username, and domain and proxy fall back to server.
    /// Password and voicemail are never taken from the fallback.
    /// </summary>
    private static MicroSipProfileSettings NormalizeMicroSipProfile(
        MicroSipProfileSettings rawProfile,
        int position,
        MicroSipProfileSettings? fallbackProfile,
        ISet<string> usedIds)
    {
        var provider = !string.IsNullOrWhiteSpace(rawProfile.SipProvider)
            ? rawProfile.SipProvider.Trim()
            : fallbackProfile?.SipProvider ?? string.Empty;
        var providerPresetId = !string.IsNullOrWhiteSpace(rawProfile.SipProviderPresetId)
            ? rawProfile.SipProviderPresetId.Trim()
            : fallbackProfile?.SipProviderPresetId ?? string.Empty;
        var server = !string.IsNullOrWhiteSpace(rawProfile.SipServer)
            ? rawProfile.SipServer.Trim()
            : fallbackProfile?.SipServer ?? string.Empty;
        var username = !string.IsNullOrWhiteSpace(rawProfile.SipUsername)
            ? rawProfile.SipUsername.Trim()
            : fallbackProfile?.SipUsername ?? string.Empty;
        // Auth id, domain and proxy use the values already resolved above, so they can end up
        // holding fallback data. For example, a blank server taken from the fallback as "host"
        // also makes a blank domain "host".
        var authId = string.IsNullOrWhiteSpace(rawProfile.SipAuthId)
            ? username
            : rawProfile.SipAuthId.Trim();
        var domain = string.IsNullOrWhiteSpace(rawProfile.SipDomain)
            ? server
            : rawProfile.SipDomain.Trim();
        var proxy = string.IsNullOrWhiteSpace(rawProfile.SipProxy)
            ? server
            : rawProfile.SipProxy.Trim();
        // Transport is lowercased and then, below, restricted to tcp, tls or udp. Any other value,
        // such as "ws", becomes udp.
        var transport = !string.IsNullOrWhiteSpace(rawProfile.SipTransport)
            ? rawProfile.SipTransport.Trim().ToLowerInvariant()
            : fallbackProfile?.SipTransport ?? "udp";
        var voicemailNumber = rawProfile.SipVoicemailNumber?.Trim() ?? string.Empty;
        // A blank display name is built from provider and username. For example, provider "prov"
        // and username "100" give "prov 100". With both blank it becomes empty.
        var displayName = string.IsNullOrWhiteSpace(rawProfile.SipDisplayName)
            ? $"{provider} {username}".Trim()
            : rawProfile.SipDisplayName.Trim();

        // The password is kept untrimmed. ExtractPlainSecrets trims it only when it is encrypted.
        return new MicroSipProfileSettings
        {
            ProfileId = ResolveUniqueProfileId(rawProfile.ProfileId, provider, username, server, position, usedIds),
            AccountId = position,
            SipProvider = provider,
            SipProviderPresetId = providerPresetId,
            SipServer = server,
            SipDomain = domain,
            SipUsername = username,
            SipAuthId = authId,
            SipPassword = rawProfile.SipPassword ?? string.Empty,
            SipDisplayName = displayName,
            SipProxy = proxy,
            SipTransport = transport is "tcp" or "tls" ? transport : "udp",
            SipVoicemailNumber = voicemailNumber
        };
    }

    /// <summary>
    /// The caller guarantees a non-empty list, because NormalizeMicroSipProfiles always returns at
    /// least one profile. Without that, First would throw.
    /// </summary>
    private static MicroSipProfileSettings ResolveActiveMicroSipProfile(
        string activeProfileId,
        IReadOnlyCollection<MicroSipProfileSettings> profiles)
    {
        if (!string.IsNullOrWhiteSpace(activeProfileId))
        {
            var activeProfile = profiles.FirstOrDefault(profile =>
                string.Equals(profile.ProfileId, activeProfileId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (activeProfile is not null)
            {
                return activeProfile;
            }
        }

        return profiles.First();
    }

    /// <summary>
    /// Tries the candidates in order and takes the first one that normalizes to a non-empty id not
    /// used yet. For example, three blank-id profiles with provider "prov", username "100" and
    /// server "host" get "prov-100", then "prov-host", then "profile-3".
    /// </summary>
    private static string ResolveUniqueProfileId(
        string rawProfileId,
        string provider,
        string username,
        string server,
        int position,
        ISet<string> usedIds)
    {
        string[] candidates =
        [
            rawProfileId,
            $"{provider}-{username}",
            $"{provider}-{server}",
            $"profile-{position}"
        ];

        foreach (var candidate in candidates)
        {
            var normalized = NormalizeProfileId(candidate);
            // HashSet.Add both checks and reserves the id, so later profiles in the same pass
            // cannot take it.
            if (!string.IsNullOrWhiteSpace(normalized) && usedIds.Add(normalized))
            {
                return normalized;
            }
        }

        // If even profile-{position} is taken, counting continues from position+1 until a free id
        // is found. For example, at position 3 with "profile-3" taken, it tries "profile-4" next.
        var fallbackIndex = position + 1;
        while (true)
        {
            var fallbackCandidate = $"profile-{fallbackIndex}";
            if (usedIds.Add(fallbackCandidate))
            {
                return fallbackCandidate;
            }

            fallbackIndex++;
        }
    }

    /// <summary>
    /// Lowercases letters and digits and turns each run of other characters into one dash. Leading
    /// and trailing dashes are removed. For example, " Sip Provider / 123 " becomes
    /// "sip-provider-123", and "--" becomes empty.
    /// </summary>
    private static string NormalizeProfileId(string? rawValue)
    {
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(rawValue.Length);
        var source = rawValue.Trim();
        for (var index = 0; index < source.Length; index++)
        {
            var character = source[index];
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                continue;
            }

            // Separators are skipped while the builder is empty or already ends with a dash. This
            // prevents leading dashes and double dashes.
            if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        return builder.ToString().Trim('-');
    }

    /// <summary>
    /// Only "wav" (any case, trimmed) is kept. Everything else, including blank, becomes "mp3".
    /// </summary>
    private static string NormalizeRecordingFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return "mp3";
        }

        var normalized = format.Trim().ToLowerInvariant();
        return normalized is "wav" ? "wav" : "mp3";
    }

    /// <summary>
    /// Keeps only the three known targets, lowercased, deduplicated and in their first order. For
    /// example, "Portal, act-web, x, portal" becomes "portal,act-web". If nothing valid is left,
    /// the result is the fallback.
    /// </summary>
    private static string NormalizeTargetList(string? value, string fallback)
    {
        var valid = new[] { "portal", "act-local", "act-web" };
        var parts = (value ?? string.Empty)
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.ToLowerInvariant())
            .Where(t => valid.Contains(t))
            .Distinct()
            .ToArray();
        return parts.Length == 0 ? fallback : string.Join(",", parts);
    }

    /// <summary>
    /// Zero or negative values stay 0. Other values are clamped between 10 and 25000, so 5 becomes
    /// 10 and 30000 becomes 25000.
    /// </summary>
    private static int ClampPerSourceSyncLimit(int value)
    {
        return value <= 0 ? 0 : Math.Clamp(value, 10, 25000);
    }

    private static string NormalizeRecordingConsentPrompt(string? prompt)
    {
        if (!string.IsNullOrWhiteSpace(prompt))
        {
            return prompt.Trim();
        }
        return "Dieses Gespräch soll zu Dokumentationszwecken aufgezeichnet werden. Stimmen alle Gesprächsteilnehmer der Aufzeichnung zu? Bitte antworten Sie mit Ja oder Nein.";
    }

    private static string NormalizeDeviceId(string? rawValue)
    {
        return string.IsNullOrWhiteSpace(rawValue) ? string.Empty : rawValue.Trim();
    }

    // Normalisiert die Prozessnamen, deren aktive Audiowiedergabe die akustische
    // Signalisierung unterdrückt; ohne Angabe gelten die Teams-Prozesse.
    private static string NormalizeAcousticSuppressionSourceProcessNames(string? rawValue)
    {
        // Splits on commas, semicolons, pipes, tabs and line breaks, removes a trailing ".exe" in
        // any case, and lowercases the result. A name that is only ".exe" becomes empty and is
        // dropped.
        static void AddSources(ISet<string> target, string? source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return;

            foreach (var rawName in source.Split(
                         [',', ';', '\n', '\r', '\t', '|'],
                         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var normalized = rawName.Trim();
                if (string.IsNullOrWhiteSpace(normalized))
                    continue;
                if (normalized.EndsWith(ProcessFileExtension, StringComparison.OrdinalIgnoreCase))
                    normalized = normalized[..^ProcessFileExtension.Length];

                if (!string.IsNullOrWhiteSpace(normalized))
                    target.Add(normalized.ToLowerInvariant());
            }
        }

        const string teamsProcessAliases = "teams,ms-teams,msteams,msedgewebview2";

        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddSources(result, rawValue);

        // The default list is used only when the input yields no names at all, so a user-given
        // list replaces it entirely.
        if (result.Count == 0)
            AddSources(result, teamsProcessAliases);

        // If any of the three names listed in the condition is present, all four names from
        // teamsProcessAliases are added. A user who lists just one of them gets the whole group.
        void AddKnownAliases(ISet<string> target)
        {
            if (target.Contains("teams") || target.Contains("ms-teams") || target.Contains("msteams"))
            {
                // Teams spielt Audio teils über msedgewebview2 ab, daher werden
                // alle Teams-Prozessnamen gemeinsam aufgenommen.
                target.Add("teams");
                target.Add("ms-teams");
                target.Add("msteams");
                target.Add("msedgewebview2");
            }
        }

        AddKnownAliases(result);

        // The result is sorted and comma-joined, so equal sets always give the same string. For
        // example, "Teams.exe;foo" becomes "foo,ms-teams,msedgewebview2,msteams,teams".
        return string.Join(",", result.OrderBy(static item => item, StringComparer.OrdinalIgnoreCase));
    }

    private const string ProcessFileExtension = ".exe";

    private static string NormalizeContactSyncDirectorySource(string? source, string? tenantIdentifier)
        => ContactDirectorySourceModes.NormalizeSelection(source, tenantIdentifier);

    private static string NormalizeActSdkAssemblyPath(string? rawPath)
        => ActFrameworkAssemblyLocator.NormalizeAssemblyPath(rawPath);

    private static string NormalizeActPadFilePath(string? rawPath)
        => ActPadFileLocator.NormalizePadFilePath(rawPath);

    private static string NormalizeActExecutablePath(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return string.Empty;
        }

        // Whitespace is trimmed first and then surrounding double quotes, so a quoted path pasted
        // from Explorer is stored without its quotes.
        return rawPath.Trim().Trim('"');
    }

    private static string NormalizeActWebApiBaseUrl(string? rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return string.Empty;
        }

        // Trailing slashes are removed, so "…/api/" and "…/api" normalize to the same value. This
        // is the form the legacy-URL migration compares against.
        return rawUrl.Trim().TrimEnd('/');
    }

    private static string NormalizeCloudDirectoryEndpointPath(string? rawPath)
    {
        // A blank value gets the default path, and a path without a leading slash gets one added.
        // For example, "contacts" becomes "/contacts".
        var normalized = string.IsNullOrWhiteSpace(rawPath) ? "/integrations/v1/contacts/directory" : rawPath.Trim();
        if (!normalized.StartsWith("/", StringComparison.Ordinal))
        {
            normalized = "/" + normalized;
        }
        return normalized;
    }

    private static string NormalizeCloudDirectorySourceToken(string? rawToken, string fallbackToken)
    {
        var normalized = string.IsNullOrWhiteSpace(rawToken) ? fallbackToken : rawToken.Trim().ToLowerInvariant();
        // Keeps only letters, digits, '-', '.' and '_' from the lowercased value. For example, "My
        // Source!" becomes "mysource". If nothing is left, the fallback token is used.
        var chars = normalized.Where(character => char.IsLetterOrDigit(character) || character == '-' || character == '.' || character == '_').ToArray();
        var token = new string(chars);
        return string.IsNullOrWhiteSpace(token) ? fallbackToken : token;
    }

    private static int NormalizeHistoryTypeId(int rawValue, int fallbackValue)
    {
        // The value is kept between -1 and 100000. For example, -5 gives -1 and 200000 gives
        // 100000.
        var clamped = Math.Clamp(rawValue, -1, 100000);
        return clamped < -1 ? fallbackValue : clamped;
    }

    private static string NormalizeDialUriTemplate(string? rawTemplate)
    {
        if (string.IsNullOrWhiteSpace(rawTemplate))
        {
            return "callto:{number}";
        }

        var normalized = rawTemplate.Trim();
        // A template without the placeholder, checked without regard to case, gets it appended.
        // For example, "tel:" becomes "tel:{number}".
        if (!normalized.Contains("{number}", StringComparison.OrdinalIgnoreCase))
        {
            normalized = $"{normalized}{{number}}";
        }

        return normalized;
    }

    private static string NormalizeMistralBaseUrl(string? rawUrl)
        => string.IsNullOrWhiteSpace(rawUrl)
            ? "https://api.mistral.ai"
            : rawUrl.Trim().TrimEnd('/');

    private static string NormalizeMistralModel(string? rawModel, string fallbackModel)
        => string.IsNullOrWhiteSpace(rawModel) ? fallbackModel : rawModel.Trim();

    private static string NormalizeMistralLanguage(string? rawLanguage)
        => string.IsNullOrWhiteSpace(rawLanguage) ? "de" : rawLanguage.Trim().ToLowerInvariant();

    private static string NormalizeMistralPrompt(string? rawPrompt, string fallbackPrompt)
        => string.IsNullOrWhiteSpace(rawPrompt) ? fallbackPrompt : rawPrompt.Trim();

    /// <summary>
    /// Any parse error gives null instead of an exception. LoadSettingsAsync then tries the legacy
    /// format, which quarantines the file if the content is not valid JSON.
    /// </summary>
    private static ConnectorSettingsDocument? TryDeserializeSettingsDocument(string content)
    {
        try
        {
            // JSON immer mit den vereinfachten Optionen deserialisieren (case-insensitiv,
            // camelCase-tolerant) — der Document-Wrapper ist selbst CamelCase geschrieben.
            return JsonSerializer.Deserialize<ConnectorSettingsDocument>(content, SerializerOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The secrets are decrypted into the node before the typed deserialization, so they land in
    /// the normal properties. Secrets that cannot be decrypted are recorded in the dictionary
    /// passed in, and their properties keep the masked empty string.
    /// </summary>
    private static ConnectorSettings DeserializeDocumentSettings(
        JsonObject settingsNode,
        IReadOnlyDictionary<string, string>? protectedSecrets,
        IDictionary<string, string> undecryptableSecrets)
    {
        ApplyProtectedSecrets(settingsNode, protectedSecrets, undecryptableSecrets);
        return JsonSerializer.Deserialize<ConnectorSettings>(settingsNode, SerializerOptions) ?? new ConnectorSettings();
    }

    /// <summary>
    /// The order of steps matters. First the settings are serialized and the secrets taken from the
    /// typed object. Then the secrets are encrypted, older undecryptable ciphertext is merged in,
    /// and every secret field in the node is blanked. Finally, only the secrets whose encryption
    /// failed are restored in plaintext. If blanking ran after the restore, those secrets would be
    /// lost.
    /// </summary>
    private ConnectorSettingsDocument BuildSettingsDocument(ConnectorSettings normalizedSettings, out HashSet<string> protectionFailures)
    {
        // A null result from serialization falls back to an empty object, so the masking steps
        // always have a node to write to.
        var rawSettingsNode = JsonSerializer.SerializeToNode(normalizedSettings, SerializerOptions)?.AsObject() ?? new JsonObject();
        var plainSecrets = ExtractPlainSecrets(normalizedSettings);
        var protectedSecrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        protectionFailures = [];

        foreach (var pair in plainSecrets)
        {
            // Each successfully encrypted secret is stored as Base64 ciphertext under its key.
            // Failures are only collected, so one failing secret does not stop the others.
            if (TryProtectSecret(pair.Value, out var protectedValue))
            {
                protectedSecrets[pair.Key] = protectedValue;
                continue;
            }

            protectionFailures.Add(pair.Key);
        }

        // This must come after the fresh secrets are in the dictionary. An old ciphertext is
        // dropped exactly when a new value was encrypted under the same key.
        CarryUndecryptableSecretsForward(protectedSecrets);
        MaskSensitiveValues(rawSettingsNode);

        if (protectionFailures.Count > 0)
        {
            RestoreFailedPlainSecrets(rawSettingsNode, plainSecrets, protectionFailures);
        }

        // An empty secret dictionary is written as null. The document therefore has no
        // protectedSecrets section when no secret exists.
        return new ConnectorSettingsDocument
        {
            SchemaVersion = CurrentDocumentSchemaVersion,
            Settings = rawSettingsNode,
            ProtectedSecrets = protectedSecrets.Count == 0 ? null : protectedSecrets
        };
    }

    /// <summary>
    /// Überträgt nicht entschlüsselbare Secrets (_undecryptableSecrets, siehe GetAsync) in
    /// die geprüfte Settings-Datei, damit sie beim Zurückschreiben nicht verloren gehen.
    /// Bereits neu gesetzte Werte (z. B. API-Key wurde nach dem Entsperren neu eingegeben)
    /// überschreiben den alten verschlüsselten Wert; verbleibende Einträge bleiben im Store
    /// für spätere Schreibvorgänge erhalten.
    /// </summary>
    private void CarryUndecryptableSecretsForward(IDictionary<string, string> protectedSecrets)
    {
        // The store is changed in place. Keys removed here stay removed for the rest of the
        // process, even if this write later fails.
        if (_undecryptableSecrets.Count == 0)
        {
            return;
        }

        // A key is superseded only when a new value was encrypted for it in this build. For
        // example, if the SIP password could not be decrypted and the user enters a new one, the
        // new ciphertext wins and the old entry is dropped.
        var supersededKeys = _undecryptableSecrets.Keys
            .Where(protectedSecrets.ContainsKey)
            .ToList();
        foreach (var key in supersededKeys)
        {
            _undecryptableSecrets.Remove(key);
        }

        // Entries that remain are added as they are, so the old ciphertext stays in the file until
        // a compatible user profile can decrypt it.
        foreach (var (key, value) in _undecryptableSecrets)
        {
            protectedSecrets[key] = value;
        }

        if (_undecryptableSecrets.Count > 0)
        {
            _logger.LogWarning(
                "Nicht entschlüsselbare Secrets werden unverändert weitergetragen: {SecretKeys}.",
                string.Join(", ", _undecryptableSecrets.Keys.OrderBy(key => key, StringComparer.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Used by the load and recovery paths. It differs from SaveAsync's write only in the wording
    /// of the warning and in not touching the cache, which the caller sets from the return value.
    /// </summary>
    private async Task PersistSettingsDocumentAsync(ConnectorSettings normalizedSettings, CancellationToken cancellationToken)
    {
        var document = BuildSettingsDocument(normalizedSettings, out var protectionFailures);
        await WriteSettingsDocumentAtomicAsync(document, cancellationToken);
        if (protectionFailures.Count > 0)
        {
            _logger.LogWarning(
                "Connector settings migration fallback to plaintext for {FailureCount} secret(s): {FailedSecrets}.",
                protectionFailures.Count,
                string.Join(", ", protectionFailures.OrderBy(key => key, StringComparer.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Writes to a fixed sibling ".tmp" file and then moves it over the target. A reader never sees
    /// a half-written settings file. The fixed temp name is safe only because every write happens
    /// while the semaphore is held.
    /// </summary>
    private async Task WriteSettingsDocumentAtomicAsync(ConnectorSettingsDocument document, CancellationToken cancellationToken)
    {
        var directoryPath = Path.GetDirectoryName(SettingsFilePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            // Missing parent folders are created, so a first start with an unused path still
            // succeeds.
            Directory.CreateDirectory(directoryPath);
        }

        var tempFilePath = SettingsFilePath + ".tmp";
        await using (var stream = File.Create(tempFilePath))
        {
            await JsonSerializer.SerializeAsync(stream, document, SerializerOptions, cancellationToken);
            await stream.FlushAsync(cancellationToken);
        }
        // The move with overwrite replaces the old file in one step. If the process dies before
        // this point, the previous settings file is still intact.
        File.Move(tempFilePath, SettingsFilePath, overwrite: true);
    }

    /// <summary>
    /// Quarantänt die Settings-Datei und liefert die Standardwerte, damit nicht alle ~70
    /// Einstellungen still zurückfallen — ohne das Signal, warum.
    /// </summary>
    private async Task<ConnectorSettings> RecoverCorruptSettingsFileAsync(
        Exception exception,
        CancellationToken cancellationToken)
    {
        // The file name uses local time to the second. Two recoveries within the same second share
        // the name, and the overwrite flag lets the second one replace the first.
        var quarantinePath = $"{SettingsFilePath}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.bak";
        try
        {
            // Moving the file, instead of copying it, means the defaults written below start from
            // a fresh file, and the broken content stays available for inspection.
            File.Move(SettingsFilePath, quarantinePath, overwrite: true);
            _logger.LogError(
                exception,
                "Einstellungsdatei {SettingsFilePath} ist beschädigt und wurde nach {QuarantinePath} verschoben. Standardwerte werden neu angelegt — bitte Einstellungen prüfen.",
                SettingsFilePath,
                quarantinePath);
        }
        catch (Exception moveException)
        {
            // If the move fails, for example because the file is locked, the corrupt file is
            // simply overwritten with the defaults.
            _logger.LogError(
                moveException,
                "Beschädigte Einstellungsdatei {SettingsFilePath} konnte nicht in Quarantäne verschoben werden; sie wird mit Standardwerten überschrieben.",
                SettingsFilePath);
        }

        // The defaults are also returned to GetAsync, which caches them, so the rest of the
        // process runs on defaults until the user saves.
        var normalizedDefaults = Normalize(_defaults);
        await PersistSettingsDocumentAsync(normalizedDefaults, cancellationToken);
        return normalizedDefaults;
    }

    /// <summary>
    /// Reads the values from the normalized typed settings, not from JSON. Because Normalize copies
    /// the active profile's password to the root field, that password is stored twice: once under
    /// sipPassword and once under its profile key.
    /// </summary>
    private static Dictionary<string, string> ExtractPlainSecrets(ConnectorSettings settings)
    {
        var secrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddSecret(secrets, SecretApiKey, settings.ApiKey);
        AddSecret(secrets, SecretSipPassword, settings.SipPassword);
        AddSecret(secrets, SecretActSdkPassword, settings.ActSdkPassword);
        AddSecret(secrets, SecretActWebApiPassword, settings.ActWebApiPassword);
        AddSecret(secrets, SecretTranscriptionUploadApiKey, settings.TranscriptionUploadApiKey);
        AddSecret(secrets, SecretScreenCaptureUploadApiKey, settings.ScreenCaptureUploadApiKey);
        AddSecret(secrets, SecretMistralApiKey, settings.MistralApiKey);
        AddSecret(secrets, SecretNumberResearchApiKey, settings.NumberResearchApiKey);
        AddSecret(secrets, SecretGoogleOAuthClientSecret, settings.GoogleOAuthClientSecret);

        // Profiles with a blank id are skipped because their key would be the bare prefix. After
        // Normalize every profile has a non-empty id, so this only matters for settings that were
        // not normalized.
        foreach (var profile in settings.MicroSipProfiles ?? [])
        {
            if (string.IsNullOrWhiteSpace(profile.ProfileId))
            {
                continue;
            }

            AddSecret(secrets, SecretProfileSipPasswordPrefix + profile.ProfileId, profile.SipPassword);
        }

        return secrets;
    }

    private static void AddSecret(IDictionary<string, string> secrets, string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Blank values are not stored at all, and stored values are trimmed. A secret consisting
        // only of spaces is therefore neither encrypted nor restored.
        secrets[key] = value.Trim();
    }

    /// <summary>
    /// Tries the current Windows user first and then the machine scope. The ciphertext is stored as
    /// Base64 and does not record which scope worked. It returns false for blank input or when both
    /// scopes throw.
    /// </summary>
    private static bool TryProtectSecret(string plaintextSecret, out string protectedValue)
    {
        protectedValue = string.Empty;
        if (string.IsNullOrWhiteSpace(plaintextSecret))
        {
            return false;
        }

        try
        {
            var plainBytes = Encoding.UTF8.GetBytes(plaintextSecret);
            var encryptedBytes = ProtectedData.Protect(plainBytes, SettingsSecretEntropy, DataProtectionScope.CurrentUser);
            protectedValue = Convert.ToBase64String(encryptedBytes);
            return true;
        }
        catch
        {
            try
            {
                var plainBytes = Encoding.UTF8.GetBytes(plaintextSecret);
                // Data protected with the machine scope can be decrypted by any account on the
                // same machine, not only the one that wrote it.
                var encryptedBytes = ProtectedData.Protect(plainBytes, SettingsSecretEntropy, DataProtectionScope.LocalMachine);
                protectedValue = Convert.ToBase64String(encryptedBytes);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Tries the current user and then the machine scope, the same order used for encryption. Blank
    /// input counts as success with an empty result, so callers see no failure and leave the field
    /// unchanged.
    /// </summary>
    private static bool TryUnprotectSecret(string protectedValue, out string plaintextSecret)
    {
        plaintextSecret = string.Empty;
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return true;
        }

        try
        {
            var encryptedBytes = Convert.FromBase64String(protectedValue.Trim());
            // Invalid Base64 also throws here and is handled the same way as a decryption error.
            // Such a value ends up in the undecryptable store.
            var plainBytes = ProtectedData.Unprotect(encryptedBytes, SettingsSecretEntropy, DataProtectionScope.CurrentUser);
            plaintextSecret = Encoding.UTF8.GetString(plainBytes).Trim();
            return true;
        }
        catch
        {
            try
            {
                var encryptedBytes = Convert.FromBase64String(protectedValue.Trim());
                var plainBytes = ProtectedData.Unprotect(encryptedBytes, SettingsSecretEntropy, DataProtectionScope.LocalMachine);
                plaintextSecret = Encoding.UTF8.GetString(plainBytes).Trim();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns right away when the document has no secrets, which leaves any plaintext values in
    /// the node as they are. Otherwise it decrypts the root secrets and then the profile passwords
    /// found by profileId.
    /// </summary>
    private static void ApplyProtectedSecrets(
        JsonObject settingsNode,
        IReadOnlyDictionary<string, string>? protectedSecrets,
        IDictionary<string, string> undecryptableSecrets)
    {
        if (protectedSecrets is null || protectedSecrets.Count == 0)
        {
            return;
        }

        ApplyRootSecret(settingsNode, protectedSecrets, SecretApiKey, SecretApiKey, undecryptableSecrets);
        ApplyRootSecret(settingsNode, protectedSecrets, SecretSipPassword, SecretSipPassword, undecryptableSecrets);
        ApplyRootSecret(settingsNode, protectedSecrets, SecretActSdkPassword, SecretActSdkPassword, undecryptableSecrets);
        ApplyRootSecret(settingsNode, protectedSecrets, SecretActWebApiPassword, SecretActWebApiPassword, undecryptableSecrets);
        ApplyRootSecret(settingsNode, protectedSecrets, SecretTranscriptionUploadApiKey, SecretTranscriptionUploadApiKey, undecryptableSecrets);
        ApplyRootSecret(settingsNode, protectedSecrets, SecretScreenCaptureUploadApiKey, SecretScreenCaptureUploadApiKey, undecryptableSecrets);
        ApplyRootSecret(settingsNode, protectedSecrets, SecretMistralApiKey, SecretMistralApiKey, undecryptableSecrets);
        ApplyRootSecret(settingsNode, protectedSecrets, SecretNumberResearchApiKey, SecretNumberResearchApiKey, undecryptableSecrets);
        ApplyRootSecret(settingsNode, protectedSecrets, SecretGoogleOAuthClientSecret, SecretGoogleOAuthClientSecret, undecryptableSecrets);

        // The node names here are the camelCase forms that the Web serializer defaults write for
        // MicroSipProfiles and ProfileId.
        if (settingsNode["microSipProfiles"] is not JsonArray profileArray)
        {
            return;
        }

        foreach (var profileNode in profileArray.OfType<JsonObject>())
        {
            // The id is trimmed before the key is built, the same way RestoreFailedPlainSecrets
            // matches profiles.
            var profileId = profileNode["profileId"]?.GetValue<string>()?.Trim();
            if (string.IsNullOrWhiteSpace(profileId))
            {
                continue;
            }

            var secretKey = SecretProfileSipPasswordPrefix + profileId;
            if (!protectedSecrets.TryGetValue(secretKey, out var encryptedSecret))
            {
                continue;
            }

            if (!TryUnprotectSecret(encryptedSecret, out var plainSecret))
            {
                // The ciphertext is recorded under its full key, including the prefix.
                // BuildSettingsDocument writes it back under the same key.
                undecryptableSecrets[secretKey] = encryptedSecret;
                continue;
            }

            // An empty decrypted value does not overwrite the node, so the masked empty string
            // stays.
            if (!string.IsNullOrWhiteSpace(plainSecret))
            {
                profileNode[SecretSipPassword] = plainSecret;
            }
        }
    }

    /// <summary>
    /// secretKey selects the entry in the dictionary and nodeKey the property in the node. Every
    /// caller passes the same name for both.
    /// </summary>
    private static void ApplyRootSecret(
        JsonObject settingsNode,
        IReadOnlyDictionary<string, string> protectedSecrets,
        string secretKey,
        string nodeKey,
        IDictionary<string, string> undecryptableSecrets)
    {
        if (!protectedSecrets.TryGetValue(secretKey, out var encryptedSecret))
        {
            return;
        }

        if (!TryUnprotectSecret(encryptedSecret, out var plainSecret))
        {
            undecryptableSecrets[secretKey] = encryptedSecret;
            return;
        }

        // As with profiles, an empty decrypted value leaves the masked node value in place.
        if (!string.IsNullOrWhiteSpace(plainSecret))
        {
            settingsNode[nodeKey] = plainSecret;
        }
    }

    /// <summary>
    /// Sets every secret property to an empty string instead of removing it. Empty values count as
    /// "no plaintext" for HasPlaintextSecrets on the next load.
    /// </summary>
    private static void MaskSensitiveValues(JsonObject settingsNode)
    {
        settingsNode[SecretApiKey] = string.Empty;
        settingsNode[SecretSipPassword] = string.Empty;
        settingsNode[SecretActSdkPassword] = string.Empty;
        settingsNode[SecretActWebApiPassword] = string.Empty;
        settingsNode[SecretTranscriptionUploadApiKey] = string.Empty;
        settingsNode[SecretScreenCaptureUploadApiKey] = string.Empty;
        settingsNode[SecretMistralApiKey] = string.Empty;
        settingsNode[SecretNumberResearchApiKey] = string.Empty;
        settingsNode[SecretGoogleOAuthClientSecret] = string.Empty;

        if (settingsNode["microSipProfiles"] is not JsonArray profileArray)
        {
            return;
        }

        foreach (var profileNode in profileArray.OfType<JsonObject>())
        {
            profileNode[SecretSipPassword] = string.Empty;
        }
    }

    /// <summary>
    /// Returns true as soon as any root secret or any profile password in the stored node is
    /// non-blank. A current document written with successful encryption has only empty strings
    /// there.
    /// </summary>
    private static bool HasPlaintextSecrets(JsonObject settingsNode)
    {
        if (HasText(settingsNode[SecretApiKey])
            || HasText(settingsNode[SecretSipPassword])
            || HasText(settingsNode[SecretActSdkPassword])
            || HasText(settingsNode[SecretActWebApiPassword])
            || HasText(settingsNode[SecretTranscriptionUploadApiKey])
            || HasText(settingsNode[SecretScreenCaptureUploadApiKey])
            || HasText(settingsNode[SecretMistralApiKey])
            || HasText(settingsNode[SecretNumberResearchApiKey])
            || HasText(settingsNode[SecretGoogleOAuthClientSecret]))
        {
            return true;
        }

        if (settingsNode["microSipProfiles"] is not JsonArray profileArray)
        {
            return false;
        }

        return profileArray.OfType<JsonObject>().Any(profileNode => HasText(profileNode[SecretSipPassword]));
    }

    /// <summary>
    /// Missing properties and JSON null both give a null node and count as no text.
    /// </summary>
    private static bool HasText(JsonNode? node)
    {
        return !string.IsNullOrWhiteSpace(node?.GetValue<string>());
    }

    /// <summary>
    /// Writes the plaintext back only for keys whose encryption failed, after the masking step. The
    /// file then still holds those secrets, unencrypted, instead of losing them.
    /// </summary>
    private static void RestoreFailedPlainSecrets(
        JsonObject settingsNode,
        IReadOnlyDictionary<string, string> plainSecrets,
        ISet<string> failedSecretKeys)
    {
        foreach (var failedKey in failedSecretKeys)
        {
            if (!plainSecrets.TryGetValue(failedKey, out var plainSecret))
            {
                continue;
            }

            switch (failedKey)
            {
                case SecretApiKey:
                    settingsNode[SecretApiKey] = plainSecret;
                    break;
                case SecretSipPassword:
                    settingsNode[SecretSipPassword] = plainSecret;
                    break;
                case SecretActSdkPassword:
                    settingsNode[SecretActSdkPassword] = plainSecret;
                    break;
                case SecretActWebApiPassword:
                    settingsNode[SecretActWebApiPassword] = plainSecret;
                    break;
                case SecretTranscriptionUploadApiKey:
                    settingsNode[SecretTranscriptionUploadApiKey] = plainSecret;
                    break;
                case SecretScreenCaptureUploadApiKey:
                    settingsNode[SecretScreenCaptureUploadApiKey] = plainSecret;
                    break;
                case SecretMistralApiKey:
                    settingsNode[SecretMistralApiKey] = plainSecret;
                    break;
                case SecretNumberResearchApiKey:
                    settingsNode[SecretNumberResearchApiKey] = plainSecret;
                    break;
                case SecretGoogleOAuthClientSecret:
                    settingsNode[SecretGoogleOAuthClientSecret] = plainSecret;
                    break;
                default:
                    // Profile keys are recognized by their prefix, ignoring case. The rest of the
                    // key after the prefix is the profile id to look for.
                    if (failedKey.StartsWith(SecretProfileSipPasswordPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // The id is compared, trimmed and ignoring case, with the profileId values
                        // in the node. If no profile matches, the plaintext is not written
                        // anywhere.
                        var profileId = failedKey[SecretProfileSipPasswordPrefix.Length..];
                        if (settingsNode["microSipProfiles"] is JsonArray profileArray)
                        {
                            var profileNode = profileArray
                                .OfType<JsonObject>()
                                .FirstOrDefault(item => string.Equals(item["profileId"]?.GetValue<string>()?.Trim(), profileId, StringComparison.OrdinalIgnoreCase));
                            if (profileNode is not null)
                            {
                                profileNode[SecretSipPassword] = plainSecret;
                            }
                        }
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// The on-disk wrapper. It holds the schema version, the settings as an untyped JSON object
    /// with secrets blanked, and the encrypted secrets keyed by name.
    /// </summary>
    private sealed class ConnectorSettingsDocument
    {
        /// <summary>
        /// A document without this property is read as the current version because of the
        /// initializer, so none of the schema-based migrations run for it.
        /// </summary>
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; init; } = CurrentDocumentSchemaVersion;

        /// <summary>
        /// An untyped object lets the loader check for plaintext and insert decrypted values before
        /// deserializing to ConnectorSettings. When this property is absent, LoadSettingsAsync uses
        /// the legacy flat format.
        /// </summary>
        [JsonPropertyName("settings")]
        public JsonObject? Settings { get; init; }

        /// <summary>
        /// The value is null when no secret was encrypted. On load, a null value also marks the
        /// document for rewriting.
        /// </summary>
        [JsonPropertyName("protectedSecrets")]
        public Dictionary<string, string>? ProtectedSecrets { get; init; }
    }
}
