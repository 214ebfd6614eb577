/*
 * Serves the connector's administration requests: settings, status, connection tests, MicroSIP and
 * ACT! control, recordings and contacts. Most members pass straight to one injected service, and
 * the results of tests and actions are also handed to the runtime state so a later status can show
 * them. GetStatusAsync runs the slow probes and keeps them in _lastProbes; GetQuickStatusAsync
 * reuses them with fresh settings and runtime data, so probe values show up there only after a
 * full status has run. The ACT! web probe lives in its own field, set by both of its test routes.
 * Partial settings changes read the stored settings and save a changed copy.
 */
using System.Diagnostics;
using LormeVio.Connector.MicroSip.Windows.HostedServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services.PhoneDirectory;
using LormeVio.Contracts.Activities;
using LormeVio.Contracts.Calls;
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// The administration surface behind the settings, status and job routes: each member hands on to
/// the service that does the work. Its own parts are the status snapshot, the sample event, the
/// profile imports into the settings, the contact source selection and the ACT! start.
/// </summary>
public sealed class ConnectorAdministrationService(
    IConnectorSettingsStore settingsStore,
    IConnectorRuntimeState runtimeState,
    IPortalEventPublisher portalEventPublisher,
    IActFrameworkDirectoryClient actFrameworkDirectoryClient,
    IActWebApiDirectoryClient actWebApiDirectoryClient,
    IActPluginNavigationClient actPluginNavigationClient,
    IActPluginInstallerService actPluginInstallerService,
    IActCallHistoryStore actCallHistoryStore,
    IPhoneRecordResolver phoneRecordResolver,
    IMistralAudioProcessingService mistralAudioProcessingService,
    IConnectorAiSettingsResolver aiSettingsResolver,
    IConnectorComplianceResolver complianceResolver,
    IMicroSipProcessService microSipProcessService,
    IMicroSipConfigurationService microSipConfigurationService,
    IDesktopCallClientService desktopCallClientService,
    ITapiLineService tapiLineService,
    IMicroSipContactSyncService contactSyncService,
    ILocalContactDirectoryStore localContactStore,
    ICallRecordingForwarder recordingForwarder,
    IAudioAutomationService audioAutomationService,
    IAudioWatchdogService audioWatchdogService,
    IAudioDeviceCatalogService audioDeviceCatalog,
    IVirtualAudioAdapterService virtualAudioAdapterService,
    ICallProtocolPresenter callProtocolPresenter,
    ILogger<ConnectorAdministrationService> logger) : IConnectorAdministrationService
{
    /// <summary>
    /// Used for the sample event whenever no test number is set.
    /// </summary>
    private const string SamplePhoneNumber = "+49301234567";
    /// <summary>
    /// File name looked for in each ACT! installation's plug-in directory.
    /// </summary>
    private const string ActPluginFileName = "LormeVio.dll";

    // The parts of the status that ask other programs or the portal; the quick status repeats the
    // last ones the full status found.
    private StatusProbes _lastProbes = new(0, null, null, null, null, null, null, null, null);
    /// <summary>
    /// Set by TestActWebSettingsAsync and by a directory test of the ACT! web source; the status
    /// shows it as LastActWebProbe, and it stays null until one of them runs.
    /// </summary>
    private ConnectorActionResult? _lastActWebProbe;

    // ---- Status -------------------------------------------------------------------------------

    public async Task<ConnectorStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // The ACT! installations are searched on every full status.
        var plugin = ProbeActPlugin();
        var ai = await aiSettingsResolver.GetResolvedSettingsAsync(cancellationToken);
        // The probes run one after another; the AI part keeps only whether an API key is set,
        // never the key itself.
        var probes = new StatusProbes(
            (await tapiLineService.GetAvailableLinesAsync(settings.WindowsTapiLineName, cancellationToken)).Count,
            ProbeActLocalInstallation(settings),
            plugin.Probe,
            plugin.Version,
            plugin.Directory,
            new AiSettingsStatusSnapshot
            {
                Source = ai.Source,
                StatusMessage = ai.StatusMessage,
                EnableRecordingTranscription = ai.EnableRecordingTranscription,
                MistralBaseUrl = ai.MistralBaseUrl,
                MistralApiKeyConfigured = !string.IsNullOrWhiteSpace(ai.MistralApiKey),
                MistralApiKeyExpiresAt = ai.MistralApiKeyExpiresAt,
                MistralTranscriptionModel = ai.MistralTranscriptionModel,
                MistralTextModel = ai.MistralTextModel,
            },
            await complianceResolver.GetResolvedSettingsAsync(settings, cancellationToken),
            await aiSettingsResolver.GetQuotaStatusAsync(cancellationToken),
            await virtualAudioAdapterService.GetStatusAsync(cancellationToken));
        // Stored before the snapshot is built, so later quick status calls repeat these values.
        _lastProbes = probes;
        return await BuildStatusAsync(settings, probes, cancellationToken);
    }

    /// <summary>
    /// Skips the probes: TAPI lines, ACT! SDK and plug-in, AI, compliance, quota and adapter come
    /// from the last full status, or are empty with 0 lines before one has run, while settings,
    /// runtime and process checks are read fresh.
    /// </summary>
    public async Task<ConnectorStatusSnapshot> GetQuickStatusAsync(CancellationToken cancellationToken) =>
        await BuildStatusAsync(await settingsStore.GetAsync(cancellationToken), _lastProbes, cancellationToken);

    /// <summary>
    /// Sends a made-up outbound call to the portal: it ended now (UTC), was answered 40 s and
    /// started 45 s before, so the 40 s duration is the talk time. The call id is "sample-", the
    /// client id, "-" and the UTC end time to the second.
    /// </summary>
    public async Task<ConnectorActionResult> PublishSampleEventAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var endedAt = DateTimeOffset.UtcNow;
        var result = await portalEventPublisher.PublishAsync(new CallEventRequest
        {
            Source = "Connector",
            Direction = "Outbound",
            PhoneNumber = string.IsNullOrWhiteSpace(settings.TestPhoneNumber) ? SamplePhoneNumber : settings.TestPhoneNumber,
            StartedAt = endedAt.AddSeconds(-45),
            AnsweredAt = endedAt.AddSeconds(-40),
            EndedAt = endedAt,
            DurationSeconds = 40,
            ExternalCallId = $"sample-{settings.ClientId}-{endedAt:yyyyMMddHHmmss}",
            ClientId = settings.ClientId,
        }, cancellationToken);
        // Recorded so the status shows the last portal publish.
        runtimeState.SetLastPortalPublish(result);
        return result;
    }

    /// <summary>
    /// Builds the snapshot from the settings, the given probes and fresh runtime and process data.
    /// </summary>
    private async Task<ConnectorStatusSnapshot> BuildStatusAsync(ConnectorSettings settings, StatusProbes probes, CancellationToken cancellationToken)
    {
        var kind = DesktopCallClientKinds.Normalize(settings.PreferredCallClient);
        var microSipExists = File.Exists(settings.MicroSipExecutablePath);
        // Whether the chosen client is present: the ThreeCxExecutablePath file for that kind,
        // Windows itself for TAPI, and the MicroSIP executable for any other kind.
        var selectedExists = kind switch
        {
            DesktopCallClientKinds.ThreeCx => File.Exists(settings.ThreeCxExecutablePath),
            // TAPI needs no program of its own, only Windows.
            DesktopCallClientKinds.WindowsTapi => OperatingSystem.IsWindows(),
            _ => microSipExists,
        };
        // Asks the chosen call client, while MicroSipRunning below asks MicroSIP's process service
        // whatever client is chosen.
        var selectedRunning = await desktopCallClientService.IsRunningAsync(cancellationToken);
        var configurationPath = await microSipConfigurationService.ResolveConfigurationPathAsync(cancellationToken);
        var runtime = runtimeState.GetSnapshot();
        // Ready needs the client both present and running; MicroSipExecutableExists is reported on
        // its own, and the configuration counts as existing whenever a path was resolved.
        return new ConnectorStatusSnapshot
        {
            SelectedCallClientKind = kind,
            SelectedCallClientDisplayName = DesktopCallClientKinds.ToDisplayName(kind),
            Settings = settings,
            SettingsFilePath = settingsStore.SettingsFilePath,
            SelectedCallClientReady = selectedExists && selectedRunning,
            SelectedCallClientRunning = selectedRunning,
            SelectedCallClientExecutableExists = selectedExists,
            AvailableTapiLineCount = probes.AvailableTapiLineCount,
            MicroSipExecutableExists = microSipExists,
            MicroSipRunning = await microSipProcessService.IsRunningAsync(cancellationToken),
            MicroSipConfigurationPath = configurationPath,
            MicroSipConfigurationExists = configurationPath is not null,
            LocalContactsFilePath = localContactStore.FilePath,
            LocalContactsCount = (await localContactStore.GetAsync(cancellationToken)).Count,
            LastWorkerHeartbeatAt = runtime.LastWorkerHeartbeatAt,
            LastPortalProbe = runtime.LastPortalProbe,
            LastActFrameworkProbe = runtime.LastActFrameworkProbe,
            ActLocalInstallationProbe = probes.ActLocalInstallationProbe,
            LastActWebProbe = _lastActWebProbe,
            LastActHistoryWrite = runtime.LastActHistoryWrite,
            LastMicroSipAction = runtime.LastMicroSipAction,
            LastPortalPublish = runtime.LastPortalPublish,
            LastRecordingUpload = runtime.LastRecordingUpload,
            LastContactSync = runtime.LastContactSync,
            LastActPluginInstall = runtime.LastActPluginInstall,
            ActPluginProbe = probes.ActPluginProbe,
            ActPluginVersion = probes.ActPluginVersion,
            ActPluginDirectory = probes.ActPluginDirectory,
            LastMistralProbe = runtime.LastMistralProbe,
            AiSettings = probes.AiSettings,
            ComplianceSettings = probes.ComplianceSettings,
            TranscriptionQuotaStatus = probes.TranscriptionQuotaStatus,
            AudioAutomationStatus = await audioAutomationService.GetStatusAsync(cancellationToken),
            AudioWatchdogStatus = await audioWatchdogService.GetStatusAsync(cancellationToken),
            VirtualAudioAdapterStatus = probes.VirtualAudioAdapterStatus,
        };
    }

    /// <summary>
    /// Ok carries the found assembly path as metadata "actSdkAssemblyPath"; Fail carries the
    /// locator's error text.
    /// </summary>
    private static ConnectorActionResult ProbeActLocalInstallation(ConnectorSettings settings) =>
        ActFrameworkAssemblyLocator.TryResolveAssemblyPath(settings.ActSdkAssemblyPath, out var assemblyPath, out var error)
            ? ConnectorActionResult.Ok("ACT! SDK gefunden.", new Dictionary<string, string> { ["actSdkAssemblyPath"] = assemblyPath })
            : ConnectorActionResult.Fail(error);

    /// <summary>The plug-in in the first ACT! installation that holds it (the installations come from the registry).</summary>
    private static (ConnectorActionResult Probe, string? Version, string? Directory) ProbeActPlugin()
    {
        if (!OperatingSystem.IsWindows())
        {
            return (ConnectorActionResult.Fail("Die Suche nach dem ACT!-Plug-in ist nur unter Windows verfügbar."), null, null);
        }

        var targets = ActPluginInstallerService.DiscoverInstallationTargets();
        // The first target whose plug-in directory holds the file is taken; later installations
        // are not looked at.
        var installed = targets.FirstOrDefault(target => File.Exists(Path.Combine(target.PluginDirectory, ActPluginFileName)));
        if (installed is null)
        {
            // No installations at all and installations without the plug-in give different
            // messages.
            return (ConnectorActionResult.Fail(targets.Count == 0
                ? "Es wurden keine ACT!-Installationen gefunden."
                : "Das ACT!-Plug-in ist in keiner ACT!-Installation vorhanden."), null, null);
        }

        // The version is the plug-in file's version resource and may be null.
        var version = FileVersionInfo.GetVersionInfo(Path.Combine(installed.PluginDirectory, ActPluginFileName)).FileVersion;
        return (ConnectorActionResult.Ok($"ACT!-Plug-in installiert ({installed.ProductName})."), version, installed.PluginDirectory);
    }

    // ---- Settings -----------------------------------------------------------------------------

    public Task<ConnectorSettings> GetEditableSettingsAsync(CancellationToken cancellationToken) =>
        settingsStore.GetAsync(cancellationToken);

    /// <summary>
    /// Stores the settings (the store applies auto-start itself), writes them into MicroSIP's
    /// configuration where MicroSIP is installed and not being updated, and lets the audio
    /// automation read them again.
    /// </summary>
    public async Task<ConnectorSettings> SaveSettingsAsync(ConnectorSettings settings, CancellationToken cancellationToken)
    {
        // Saved first, since ApplyCurrentSettingsAsync takes no settings and must find the new
        // ones.
        var saved = await settingsStore.SaveAsync(settings, cancellationToken);
        // Checks the path from the saved settings; during MicroSIP maintenance its configuration
        // is left alone.
        if (File.Exists(saved.MicroSipExecutablePath) && !runtimeState.IsMicroSipMaintenance)
        {
            var applied = await microSipConfigurationService.ApplyCurrentSettingsAsync(cancellationToken);
            // A failed write is only logged; the save still stands and the saved settings are
            // returned.
            if (!applied.Success)
            {
                logger.LogWarning("MicroSIP-Konfiguration nach dem Speichern nicht geschrieben: {Message}", applied.Message);
            }
        }

        // Runs whether or not MicroSIP's configuration was written.
        await audioAutomationService.RefreshConfigurationAsync(cancellationToken);
        return saved;
    }

    /// <summary>A field left out of the request (null) keeps its stored value.</summary>
    public async Task<ConnectorSettings> SaveActWebSettingsAsync(ActWebApiSettingsUpdateRequest request, CancellationToken cancellationToken) =>
        await settingsStore.SaveAsync(WithActWebSettings(await settingsStore.GetAsync(cancellationToken), request), cancellationToken);

    /// <summary>
    /// Reads the profiles from MicroSIP's own configuration; none found means no change, and the
    /// message tells a missing configuration from one without a usable account.
    /// </summary>
    public async Task<MicroSipProfileImportResult> ImportMicroSipProfilesAsync(CancellationToken cancellationToken)
    {
        var snapshot = await microSipConfigurationService.TryReadProfilesAsync(cancellationToken);
        if (snapshot.Profiles.Count == 0)
        {
            return await ImportFailedAsync(string.IsNullOrWhiteSpace(snapshot.ConfigurationPath)
                ? "Es wurde keine MicroSIP-Konfiguration gefunden."
                : $"In {snapshot.ConfigurationPath} ist kein SIP-Konto mit Benutzer und Server eingetragen.", cancellationToken);
        }

        return await ImportProfilesAsync(snapshot, $"{snapshot.Profiles.Count} MicroSIP-Profil(e) aus {snapshot.ConfigurationPath} übernommen.", cancellationToken);
    }

    /// <summary>
    /// The XML is parsed first; a missing snapshot or one without profiles fails with the parser's
    /// error or a generic message.
    /// </summary>
    public async Task<MicroSipProfileImportResult> ImportSnomSettingsAsync(string xmlContent, CancellationToken cancellationToken)
    {
        var parsed = SnomSettingsParser.Parse(xmlContent);
        if (parsed.Snapshot is not { Profiles.Count: > 0 } snapshot)
        {
            return await ImportFailedAsync(parsed.Error ?? "Die Snom-Datei enthält keine SIP-Identität.", cancellationToken);
        }

        var message = $"{snapshot.Profiles.Count} SIP-Identität(en) aus den Snom-Einstellungen übernommen.";
        // Passwords found in the file are counted, not carried over; with 2 such profiles the
        // message adds that 2 passwords must be entered again.
        if (parsed.PasswordProfileCount > 0)
        {
            message += $" Die Passwörter ({parsed.PasswordProfileCount}) werden nicht übernommen und müssen neu eingetragen werden.";
        }

        return await ImportProfilesAsync(snapshot, message, cancellationToken);
    }

    /// <summary>
    /// The configured line name goes along with the lookup.
    /// </summary>
    public async Task<IReadOnlyCollection<TapiLineOption>> GetAvailableTapiLinesAsync(CancellationToken cancellationToken) =>
        await tapiLineService.GetAvailableLinesAsync((await settingsStore.GetAsync(cancellationToken)).WindowsTapiLineName, cancellationToken);

    /// <summary>
    /// Outside Windows the list is empty; the catalogue is read synchronously and wrapped in a
    /// finished task.
    /// </summary>
    public Task<IReadOnlyCollection<AudioDeviceDescriptor>> GetAudioDevicesAsync(CancellationToken cancellationToken) =>
        Task.FromResult(OperatingSystem.IsWindows() ? audioDeviceCatalog.GetDevices() : Array.Empty<AudioDeviceDescriptor>());

    /// <summary>
    /// Splits the stored comma lists: "Phone, Mobile,,Fax" gives Phone, Mobile and Fax, trimmed and
    /// without empty entries.
    /// </summary>
    public async Task<ActPhoneFieldCatalog> GetActPhoneFieldCatalogAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        static string[] Split(string fields) => fields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return new ActPhoneFieldCatalog(Split(settings.ActContactPhoneFields), Split(settings.ActCompanyPhoneFields));
    }

    /// <summary>
    /// Stores the effective contact source profiles (from the profile list, or built from the older
    /// single-source settings) as the settings' own profile list.
    /// </summary>
    public async Task<ConnectorActionResult> SyncContactSourceProfilesAsync(IContactSourceProfileResolver resolver, CancellationToken cancellationToken)
    {
        // The resolver comes from the caller; its profiles replace the stored list as an array.
        var profiles = await resolver.GetEffectiveProfilesAsync(cancellationToken);
        var settings = await settingsStore.GetAsync(cancellationToken);
        await settingsStore.SaveAsync(settings with { ContactSourceProfiles = profiles.ToArray() }, cancellationToken);
        // Metadata "profiles" lists the saved ids separated by commas.
        return ConnectorActionResult.Ok(
            $"{profiles.Count} Kontaktquellen-Profil(e) übernommen.",
            new Dictionary<string, string> { ["profiles"] = string.Join(",", profiles.Select(profile => profile.Id)) });
    }

    /// <summary>
    /// A failed import returns the unchanged stored settings so the caller can show them.
    /// </summary>
    private async Task<MicroSipProfileImportResult> ImportFailedAsync(string message, CancellationToken cancellationToken) =>
        new() { Result = ConnectorActionResult.Fail(message), Settings = await settingsStore.GetAsync(cancellationToken) };

    /// <summary>
    /// The imported profiles replace the list. The root SIP fields take the active profile's values:
    /// the store mirrors the root fields into the active profile, and a new profile id has no
    /// earlier state to compare with, so the old root fields would win.
    /// </summary>
    private async Task<MicroSipProfileImportResult> ImportProfilesAsync(MicroSipProfileImportSnapshot snapshot, string message, CancellationToken cancellationToken)
    {
        // The active profile is the one matching ActiveProfileId ignoring case, else the first;
        // both callers have already made sure the list is not empty.
        var active = snapshot.Profiles.FirstOrDefault(profile => string.Equals(profile.ProfileId, snapshot.ActiveProfileId, StringComparison.OrdinalIgnoreCase))
            ?? snapshot.Profiles.First();
        var settings = await settingsStore.GetAsync(cancellationToken);
        // A null password or voicemail number becomes an empty string.
        var saved = await settingsStore.SaveAsync(settings with
        {
            MicroSipProfiles = snapshot.Profiles,
            ActiveMicroSipProfileId = active.ProfileId,
            SipProvider = active.SipProvider,
            SipProviderPresetId = active.SipProviderPresetId,
            SipServer = active.SipServer,
            SipDomain = active.SipDomain,
            SipUsername = active.SipUsername,
            SipAuthId = active.SipAuthId,
            SipPassword = active.SipPassword ?? string.Empty,
            SipDisplayName = active.SipDisplayName,
            SipProxy = active.SipProxy,
            SipTransport = active.SipTransport,
            SipVoicemailNumber = active.SipVoicemailNumber ?? string.Empty,
        }, cancellationToken);
        // The active id in the metadata is the one the store actually saved.
        return new MicroSipProfileImportResult
        {
            Result = ConnectorActionResult.Ok(message, new Dictionary<string, string> { ["activeProfileId"] = saved.ActiveMicroSipProfileId }),
            Settings = saved,
        };
    }

    /// <summary>
    /// Only null keeps a value: an empty string in the request clears the field, and a request with
    /// every field null leaves the settings as they were.
    /// </summary>
    private static ConnectorSettings WithActWebSettings(ConnectorSettings settings, ActWebApiSettingsUpdateRequest request) => settings with
    {
        ActWebApiBaseUrl = request.ActWebApiBaseUrl ?? settings.ActWebApiBaseUrl,
        ActWebApiDatabase = request.ActWebApiDatabase ?? settings.ActWebApiDatabase,
        ActWebApiUsername = request.ActWebApiUsername ?? settings.ActWebApiUsername,
        ActWebApiPassword = request.ActWebApiPassword ?? settings.ActWebApiPassword,
    };

    // ---- Connection tests ---------------------------------------------------------------------

    public async Task<ConnectorActionResult> TestPortalConnectionAsync(CancellationToken cancellationToken)
    {
        var result = await portalEventPublisher.TestConnectionAsync(cancellationToken);
        // Kept so the status shows the last portal test.
        runtimeState.SetLastPortalProbe(result);
        return result;
    }

    public async Task<ConnectorActionResult> TestActFrameworkConnectionAsync(CancellationToken cancellationToken)
    {
        var result = await actFrameworkDirectoryClient.TestConnectionAsync(cancellationToken);
        // Kept so the status shows the last ACT! SDK test.
        runtimeState.SetLastActFrameworkProbe(result);
        return result;
    }

    public async Task<ConnectorActionResult> TestMistralConnectionAsync(CancellationToken cancellationToken)
    {
        var result = await mistralAudioProcessingService.TestConnectionAsync(cancellationToken);
        // Kept so the status shows the last Mistral test.
        runtimeState.SetLastMistralProbe(result);
        return result;
    }

    public async Task<ConnectorActionResult> TestSelectedDirectoryConnectionAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // The selected source may be "auto", which FetchContactsAsync answers with "no source
        // selected".
        return await TestDirectorySourceAsync(settings, SelectedSource(settings), cancellationToken);
    }

    public async Task<ConnectorActionResult> TestDirectorySourceConnectionAsync(DirectorySourceProbeRequest request, CancellationToken cancellationToken)
    {
        // The requested source name is normalised first; a blank result fails without any fetch.
        var source = ContactDirectorySourceModes.NormalizeSourceType(request.Source);
        return string.IsNullOrWhiteSpace(source)
            ? ConnectorActionResult.Fail("Keine Kontaktquelle angegeben.")
            : await TestDirectorySourceAsync(await settingsStore.GetAsync(cancellationToken), source, cancellationToken);
    }

    /// <summary>
    /// Tests unsaved ACT! web values laid over the stored ones; nothing is saved, only the probe
    /// result is kept for the status.
    /// </summary>
    public async Task<ConnectorActionResult> TestActWebSettingsAsync(ActWebApiSettingsUpdateRequest request, CancellationToken cancellationToken)
    {
        var result = await actWebApiDirectoryClient.TestConnectionAsync(
            WithActWebSettings(await settingsStore.GetAsync(cancellationToken), request), cancellationToken);
        _lastActWebProbe = result;
        return result;
    }

    public async Task<ConnectorActionResult> ProbePortalClientInfoAsync(CancellationToken cancellationToken)
    {
        // Turns the client info result into an action result with the same message and metadata.
        var info = await GetPortalClientInfoAsync(cancellationToken);
        return info.Success ? ConnectorActionResult.Ok(info.Message, info.Metadata) : ConnectorActionResult.Fail(info.Message, info.Metadata);
    }

    public Task<LormeVioClientInfoFetchResult> GetPortalClientInfoAsync(CancellationToken cancellationToken) =>
        portalEventPublisher.FetchLormeVioClientInfoAsync(cancellationToken);

    /// <summary>A source is reachable when it answers a directory read of one contact.</summary>
    private async Task<ConnectorActionResult> TestDirectorySourceAsync(ConnectorSettings settings, string source, CancellationToken cancellationToken)
    {
        // Query "*" with Take 1 keeps the test read as small as the fetch allows.
        var fetched = await FetchContactsAsync(settings, source, new ContactDirectoryFetchRequest { Query = "*", Take = 1 }, cancellationToken);
        var result = fetched.Success
            ? ConnectorActionResult.Ok($"Kontaktquelle {source} erreichbar.", fetched.Metadata)
            : ConnectorActionResult.Fail(fetched.Message, fetched.Metadata);
        // Only the ACT! web source updates the kept probe; results for other sources are just
        // returned.
        if (source == ContactDirectorySourceModes.ActWebApi)
        {
            _lastActWebProbe = result;
        }

        return result;
    }

    // ---- MicroSIP -----------------------------------------------------------------------------

    public Task<ConnectorActionResult> StartMicroSipAsync(CancellationToken cancellationToken) =>
        desktopCallClientService.StartAsync(cancellationToken);

    /// <summary>
    /// The call check goes through MicroSIP's process service, the restart through the chosen call
    /// client.
    /// </summary>
    public async Task<ConnectorActionResult> RestartMicroSipAsync(CancellationToken cancellationToken) =>
        await microSipProcessService.IsCallInProgressAsync(cancellationToken)
            ? ConnectorActionResult.Fail("Während eines Gesprächs wird MicroSIP nicht neu gestartet.")
            : await desktopCallClientService.RestartAsync(cancellationToken);

    /// <summary>
    /// Finds the MicroSIP installed on this machine (the configured one first, then the managed one,
    /// then the usual install folders) and points the settings at it.
    /// </summary>
    public async Task<ConnectorActionResult> ResolveMicroSipSystemPathAsync(CancellationToken cancellationToken)
    {
        var installations = await microSipConfigurationService.ScanInstallationsAsync(cancellationToken);
        // The configured installation first, then the managed one, then the first found.
        var found = installations.FirstOrDefault(i => i.IsConfigured) ?? installations.FirstOrDefault(i => i.IsManaged) ?? installations.FirstOrDefault();
        if (found is null)
        {
            return ConnectorActionResult.Fail("Auf diesem Rechner wurde keine MicroSIP-Installation gefunden.");
        }

        // Only an installation other than the configured one is written to the settings.
        if (!found.IsConfigured)
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            await settingsStore.SaveAsync(settings with { MicroSipExecutablePath = found.ExecutablePath }, cancellationToken);
        }

        // Metadata gives path, version and configuration path, with empty strings where unknown.
        return ConnectorActionResult.Ok($"MicroSIP gefunden: {found.ExecutablePath}", new Dictionary<string, string>
        {
            ["executablePath"] = found.ExecutablePath,
            ["version"] = found.Version ?? string.Empty,
            ["configurationPath"] = found.ConfigurationPath ?? string.Empty,
        });
    }

    public async Task<ConnectorActionResult> ApplyMicroSipConfigurationAsync(CancellationToken cancellationToken)
    {
        var result = await microSipConfigurationService.ApplyCurrentSettingsAsync(cancellationToken);
        // Recorded as the last MicroSIP action so the status shows it.
        runtimeState.SetLastMicroSipAction(result);
        return result;
    }

    public async Task<ConnectorActionResult> ApplyMicroSipConfigurationAndRestartAsync(CancellationToken cancellationToken)
    {
        // Checked before anything is written, so a call in progress leaves both configuration and
        // process untouched.
        if (await microSipProcessService.IsCallInProgressAsync(cancellationToken))
        {
            return ConnectorActionResult.Fail("Während eines Gesprächs wird MicroSIP nicht neu konfiguriert und neu gestartet.");
        }

        // Goes through ApplyMicroSipConfigurationAsync, so the write is recorded in the runtime
        // state; a failed write stops before the restart.
        var applied = await ApplyMicroSipConfigurationAsync(cancellationToken);
        if (!applied.Success)
        {
            return applied;
        }

        // Restarts MicroSIP through its process service; a failed restart is returned as it is,
        // and on success both messages are joined and the apply metadata is kept.
        var restarted = await microSipProcessService.RestartAsync(cancellationToken);
        return restarted.Success
            ? ConnectorActionResult.Ok($"{applied.Message} {restarted.Message}", applied.Metadata)
            : restarted;
    }

    public Task<MicroSipCallHistorySnapshot> GetMicroSipCallHistoryAsync(CancellationToken cancellationToken) =>
        microSipProcessService.GetCallHistoryAsync(cancellationToken);

    /// <summary>
    /// The hook route has already set the call flag; the audio automation gets every hook, and an
    /// incoming call (call-start) starts ACT! when AutoStartActOnIncomingCall is on.
    /// </summary>
    public async Task HandleMicroSipHookAsync(MicroSipHookRequest request, CancellationToken cancellationToken)
    {
        // Trimmed and lower-cased, so " Call-Start" matches; a missing event type stays null and
        // starts nothing.
        var eventType = request.EventType?.Trim().ToLowerInvariant();
        logger.LogInformation("MicroSIP-Hook {EventType} ({Parameter}).", eventType, request.Parameter);
        // Called for every hook, before the ACT! check.
        await audioAutomationService.HandleMicroSipHookAsync(request, cancellationToken);
        // The settings are read only for call-start hooks.
        if (eventType == "call-start" && (await settingsStore.GetAsync(cancellationToken)).AutoStartActOnIncomingCall)
        {
            var started = await StartActAsync(cancellationToken);
            // A failed ACT! start is only logged; the hook itself does not fail.
            if (!started.Success)
            {
                logger.LogWarning("ACT! konnte beim eingehenden Anruf nicht gestartet werden: {Message}", started.Message);
            }
        }
    }

    /// <summary>Dials through the chosen call client; a dial handed over opens its call-protocol session.</summary>
    public async Task<ConnectorActionResult> DialAsync(TestDialRequest request, CancellationToken cancellationToken)
    {
        // A null number becomes an empty string and is still handed to the call client.
        var phoneNumber = request.PhoneNumber?.Trim() ?? string.Empty;
        var result = await desktopCallClientService.DialAsync(new DialCommand { PhoneNumber = phoneNumber, ProfileId = request.ProfileId }, cancellationToken);
        // Only a dial the client accepted opens a protocol session.
        if (result.Success)
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            // Settings read after the dial supply the client name and switches; the portal counts
            // as available when an API key is set, ACT! routing when history entries are enabled.
            await callProtocolPresenter.TrackDialAsync(new CallProtocolDialRequest(
                phoneNumber,
                "Outbound",
                DesktopCallClientKinds.ToDisplayName(settings.PreferredCallClient),
                request.Source ?? string.Empty,
                request.DisplayName ?? string.Empty,
                request.EntityType ?? string.Empty,
                request.EntityId ?? string.Empty,
                request.FieldName ?? string.Empty,
                settings.ClientId,
                settings.EnableCallRecording,
                settings.ForwardCallRecordingsToPortal,
                settings.EnableRecordingTranscription,
                PortalAvailable: !string.IsNullOrWhiteSpace(settings.ApiKey),
                ActRoutingAvailable: settings.CreateActHistoryEntries,
                DateTimeOffset.Now), cancellationToken);
        }

        return result;
    }

    // ---- ACT! ---------------------------------------------------------------------------------

    /// <summary>Starts ACT! from ActExecutablePath unless it already runs.</summary>
    public async Task<ConnectorActionResult> StartActAsync(CancellationToken cancellationToken)
    {
        var executablePath = (await settingsStore.GetAsync(cancellationToken)).ActExecutablePath;
        // Nothing is started without a path.
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return ConnectorActionResult.Fail("Der Programmpfad von ACT! ist nicht eingetragen.");
        }

        // A null from StartExecutable is read as a successful start; any other result is returned
        // as it is.
        return MicroSipProcessService.IsProgramRunning(executablePath)
            ? ConnectorActionResult.Ok("ACT! läuft bereits.")
            : MicroSipProcessService.StartExecutable(executablePath, string.Empty, "ACT!", logger) ?? ConnectorActionResult.Ok("ACT! wurde gestartet.");
    }

    /// <summary>
    /// Gathers SDK, pad file and plug-in details into one metadata set; success follows the SDK
    /// probe alone.
    /// </summary>
    public async Task<ConnectorActionResult> GetActSystemInfoAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var sdk = ProbeActLocalInstallation(settings);
        // Starts from a copy of the SDK metadata with keys ignoring case, plus the ACT! path and
        // whether it runs, as "true" or "false".
        var metadata = new Dictionary<string, string>(sdk.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        {
            ["actExecutablePath"] = settings.ActExecutablePath,
            ["actRunning"] = MicroSipProcessService.IsProgramRunning(settings.ActExecutablePath) ? "true" : "false",
        };
        // The pad file's path, database name, host and type when it resolves; otherwise
        // actPadFilePath holds the error or "(keine gefunden)".
        if (ActPadFileLocator.TryResolveConnectionInfo(settings.ActPadFilePath, out var pad, out var padError) && pad is not null)
        {
            (metadata["actPadFilePath"], metadata["actDatabaseName"], metadata["actDatabaseHost"], metadata["actDatabaseType"]) =
                (pad.PadFilePath, pad.DatabaseName, pad.Host, pad.Type);
        }
        else
        {
            metadata["actPadFilePath"] = string.IsNullOrEmpty(padError) ? "(keine gefunden)" : padError;
        }

        // Plug-in message, version and directory are added whether found or not, with empty
        // strings for missing values.
        var plugin = ProbeActPlugin();
        (metadata["actPlugin"], metadata["actPluginVersion"], metadata["actPluginDirectory"]) =
            (plugin.Probe.Message, plugin.Version ?? string.Empty, plugin.Directory ?? string.Empty);
        return sdk.Success
            ? ConnectorActionResult.Ok("ACT!-Systeminformationen ermittelt.", metadata)
            : ConnectorActionResult.Fail(sdk.Message, metadata);
    }

    public Task<ConnectorActionResult> OpenActContactAsync(ActPluginNavigationRequest request, CancellationToken cancellationToken) =>
        actPluginNavigationClient.OpenEntityAsync(request, cancellationToken);

    public async Task<ConnectorActionResult> SearchActLocalAndOpenAsync(string phoneNumber, CancellationToken cancellationToken)
    {
        // A blank number fails before any lookup.
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return ConnectorActionResult.Fail("Keine Rufnummer angegeben.");
        }

        // Resolved through the local ACT! lookup; a failure or a result without entity id stops
        // with its message or a not-found text.
        var found = await phoneRecordResolver.ResolveActLocalAsync(phoneNumber, cancellationToken);
        if (!found.Success || string.IsNullOrWhiteSpace(found.EntityId))
        {
            return ConnectorActionResult.Fail(string.IsNullOrWhiteSpace(found.Message) ? $"Kein ACT!-Datensatz zu {phoneNumber} gefunden." : found.Message);
        }

        // The entity type defaults to "contact".
        return await actPluginNavigationClient.OpenEntityAsync(
            new ActPluginNavigationRequest { EntityType = found.EntityType ?? "contact", EntityId = found.EntityId },
            cancellationToken);
    }

    public Task<ActHistoryTypeFetchResult> LoadActHistoryTypesAsync(CancellationToken cancellationToken) =>
        actFrameworkDirectoryClient.FetchHistoryTypesAsync(cancellationToken);

    public Task<ConnectorActionResult> InstallActPluginAsync(CancellationToken cancellationToken) =>
        actPluginInstallerService.InstallAsync(cancellationToken);

    /// <summary>
    /// Completed entries are included.
    /// </summary>
    public async Task<ActHistoryQueueSnapshot> GetActHistoryQueueAsync(CancellationToken cancellationToken) =>
        new(await actCallHistoryStore.GetQueueAsync(includeCompleted: true, cancellationToken));

    /// <summary>
    /// A null entry from the store means the key is unknown.
    /// </summary>
    public async Task<ConnectorActionResult> SetActHistoryQueueCompletionAsync(ActHistoryQueueCompletionRequest request, CancellationToken cancellationToken) =>
        await actCallHistoryStore.SetCompletionAsync(request.HistoryKey, request.Completed, cancellationToken) is { } entry
            ? ConnectorActionResult.Ok(entry.Completed ? "Eintrag als erledigt markiert." : "Eintrag wieder offen.")
            : ConnectorActionResult.Fail($"Kein Eintrag '{request.HistoryKey}' in der ACT!-Historien-Warteschlange.");

    /// <summary>
    /// The message counts the entries removed.
    /// </summary>
    public async Task<ConnectorActionResult> ClearActHistoryQueueAsync(CancellationToken cancellationToken) =>
        ConnectorActionResult.Ok($"{await actCallHistoryStore.ClearAsync(cancellationToken)} Einträge aus der ACT!-Historien-Warteschlange entfernt.");

    /// <summary>
    /// The bridge's own call history of a number: the calls in MicroSIP's call list whose number ends
    /// like it (so "030 1234567" and "+49 30 1234567" match), newest first.
    /// </summary>
    public async Task<BridgeContactHistoryFetchResult> LoadBridgeContactHistoryAsync(BridgeContactHistoryRequest request, CancellationToken cancellationToken)
    {
        var key = CallProtocolWindowService.NumberKey(request.PhoneNumber);
        // A number key shorter than 4 characters, as from a blank number, is refused.
        if (key.Length < 4)
        {
            return BridgeContactHistoryFetchResult.Fail("Für die Anrufhistorie wird die Rufnummer des Kontakts benötigt.");
        }

        var history = await microSipProcessService.GetCallHistoryAsync(cancellationToken);
        // A failed read of MicroSIP's call list passes its message on.
        if (!history.Result.Success)
        {
            return BridgeContactHistoryFetchResult.Fail(history.Result.Message);
        }

        // A contact id that is not an integer becomes null on every entry.
        int? contactId = int.TryParse(request.ContactId, out var id) ? id : null;
        // Unanswered calls read "<number>, nicht angenommen" and answered ones "<number>, 40 s"
        // for a 40 s call; any direction other than "Inbound" counts as outgoing.
        var entries = history.Items
            .Where(call => CallProtocolWindowService.IsSameNumber(CallProtocolWindowService.NumberKey(call.PhoneNumber), key))
            .OrderByDescending(call => call.StartedAt)
            .Select(call => new CreateContactHistoryResponse
            {
                ContactId = contactId,
                Event = call.Direction == "Inbound" ? "Eingehender Anruf" : "Ausgehender Anruf",
                Details = call.AnsweredAt is null ? $"{call.PhoneNumber}, nicht angenommen" : $"{call.PhoneNumber}, {call.DurationSeconds} s",
                SourceSystem = "MicroSIP",
                StartedAt = call.StartedAt,
                EndedAt = call.EndedAt,
                ExternalCallId = call.CallId,
            })
            .ToArray();
        return BridgeContactHistoryFetchResult.Ok($"{entries.Length} Anruf(e) zu {request.PhoneNumber}.", entries);
    }

    // ---- Recordings ---------------------------------------------------------------------------

    public async Task<ConnectorActionResult> ForwardPendingRecordingsAsync(CancellationToken cancellationToken)
    {
        // Recorded so the status shows the last recording upload.
        var result = await recordingForwarder.ForwardPendingRecordingsAsync(cancellationToken);
        runtimeState.SetLastRecordingUpload(result);
        return result;
    }

    /// <summary>Switches call recording on or off and, unless told not to, writes it into MicroSIP's configuration.</summary>
    public async Task<ConnectorActionResult> ChangeRecordingStateAsync(RecordingStateChangeRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // Saved before the apply, so a failed apply still leaves the new switch stored, and the
        // failure message reports both parts.
        await settingsStore.SaveAsync(settings with { EnableCallRecording = request.Enabled }, cancellationToken);
        var message = request.Enabled ? "Anrufaufzeichnung eingeschaltet." : "Anrufaufzeichnung ausgeschaltet.";
        if (!request.ApplyConfiguration)
        {
            return ConnectorActionResult.Ok(message);
        }

        var applied = await ApplyMicroSipConfigurationAsync(cancellationToken);
        return applied.Success
            ? ConnectorActionResult.Ok($"{message} {applied.Message}", applied.Metadata)
            : ConnectorActionResult.Fail($"{message} {applied.Message}", applied.Metadata);
    }

    public Task<ConnectorActionResult> TestRingSignalAsync(CancellationToken cancellationToken) =>
        audioAutomationService.TestRingSignalAsync(cancellationToken);

    public Task<ConnectorActionResult> TestConsentPromptAsync(CancellationToken cancellationToken) =>
        audioAutomationService.TestConsentPromptAsync(cancellationToken);

    public Task<RecordingQueueSnapshot> GetRecordingQueueAsync(CancellationToken cancellationToken) =>
        recordingForwarder.GetQueueAsync(cancellationToken);

    /// <summary>
    /// Clearing the queue deletes every recording file, its artefact and its state.
    /// </summary>
    public Task<ConnectorActionResult> ClearRecordingQueueAsync(CancellationToken cancellationToken) =>
        recordingForwarder.DeleteAllRecordingsAsync(cancellationToken);

    public Task<RecordingAiPreviewResult> PreviewRecordingAiAsync(RecordingAiPreviewRequest request, CancellationToken cancellationToken) =>
        recordingForwarder.PreviewProcessingAsync(request, cancellationToken);

    public Task<ConnectorActionResult> DeleteRecordingAsync(DeleteRecordingRequest request, CancellationToken cancellationToken) =>
        recordingForwarder.DeleteRecordingAsync(request, cancellationToken);

    // ---- Virtual audio adapter ----------------------------------------------------------------

    public Task<ConnectorActionResult> BuildVirtualAudioAdapterPackageAsync(CancellationToken cancellationToken) =>
        virtualAudioAdapterService.BuildPackageAsync(cancellationToken);

    public Task<ConnectorActionResult> InstallVirtualAudioAdapterAsync(VirtualAudioAdapterInstallRequest request, CancellationToken cancellationToken) =>
        virtualAudioAdapterService.InstallAsync(request, cancellationToken);

    public Task<ConnectorActionResult> UninstallVirtualAudioAdapterAsync(CancellationToken cancellationToken) =>
        virtualAudioAdapterService.UninstallAsync(cancellationToken);

    // ---- Contacts -----------------------------------------------------------------------------

    public async Task<ContactDirectoryFetchResult> LoadSelectedContactsAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // Loaded with the sync query and the selected source's own limit.
        var source = SelectedSource(settings);
        return await FetchContactsAsync(settings, source, SyncRequest(settings, source), cancellationToken);
    }

    /// <summary>
    /// Only the contacts are passed on; success flag and message are dropped.
    /// </summary>
    public async Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> GetSelectedContactsForMicroSipAsync(CancellationToken cancellationToken) =>
        (await LoadSelectedContactsAsync(cancellationToken)).Contacts;

    public Task<ActDirectoryListFetchResult> LoadSelectedContactListAsync(CancellationToken cancellationToken) =>
        LoadSelectedListAsync(companies: false, cancellationToken);

    public Task<ActDirectoryListFetchResult> LoadSelectedCompanyListAsync(CancellationToken cancellationToken) =>
        LoadSelectedListAsync(companies: true, cancellationToken);

    /// <summary>
    /// These three ACT! loads read the local ACT! source whatever source is selected, with that
    /// source's limit.
    /// </summary>
    public async Task<ContactDirectoryFetchResult> LoadActFrameworkContactsAsync(CancellationToken cancellationToken) =>
        await actFrameworkDirectoryClient.FetchContactDirectoryAsync(
            SyncRequest(await settingsStore.GetAsync(cancellationToken), ContactDirectorySourceModes.ActSdk), cancellationToken);

    public async Task<ActDirectoryListFetchResult> LoadActFrameworkContactListAsync(CancellationToken cancellationToken) =>
        await actFrameworkDirectoryClient.FetchDetailedContactListAsync(
            SyncRequest(await settingsStore.GetAsync(cancellationToken), ContactDirectorySourceModes.ActSdk), cancellationToken);

    public async Task<ActDirectoryListFetchResult> LoadActFrameworkCompanyListAsync(CancellationToken cancellationToken) =>
        await actFrameworkDirectoryClient.FetchDetailedCompanyListAsync(
            SyncRequest(await settingsStore.GetAsync(cancellationToken), ContactDirectorySourceModes.ActSdk), cancellationToken);

    /// <summary>Asked for by the user, so a running MicroSIP is restarted to read the new phone book (not during a call).</summary>
    public Task<ConnectorActionResult> SyncContactsAsync(CancellationToken cancellationToken) =>
        contactSyncService.SyncAsync(cancellationToken, restartMicroSipIfRunning: true);

    /// <summary>
    /// Also restarts a running MicroSIP, like SyncContactsAsync.
    /// </summary>
    public Task<ConnectorActionResult> SyncLocalContactsAsync(CancellationToken cancellationToken) =>
        contactSyncService.SyncLocalAsync(cancellationToken, restartMicroSipIfRunning: true);

    public Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> GetLocalContactsAsync(CancellationToken cancellationToken) =>
        localContactStore.GetAsync(cancellationToken);

    public Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> SaveLocalContactsAsync(
        IReadOnlyCollection<ContactDirectoryEntryResponse> contacts,
        CancellationToken cancellationToken) =>
        localContactStore.SaveAsync(contacts, cancellationToken);

    /// <summary>
    /// Only the two ACT! sources have detailed lists; any other selected source, "auto" included,
    /// fails with a message naming the missing list.
    /// </summary>
    private async Task<ActDirectoryListFetchResult> LoadSelectedListAsync(bool companies, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var source = SelectedSource(settings);
        var request = SyncRequest(settings, source);
        return source switch
        {
            ContactDirectorySourceModes.ActSdk => companies
                ? await actFrameworkDirectoryClient.FetchDetailedCompanyListAsync(request, cancellationToken)
                : await actFrameworkDirectoryClient.FetchDetailedContactListAsync(request, cancellationToken),
            ContactDirectorySourceModes.ActWebApi => companies
                ? await actWebApiDirectoryClient.FetchDetailedCompanyListAsync(request, cancellationToken)
                : await actWebApiDirectoryClient.FetchDetailedContactListAsync(request, cancellationToken),
            _ => ActDirectoryListFetchResult.Fail($"Die Kontaktquelle '{source}' liefert keine {(companies ? "Firmen" : "Kontakt")}liste; das können ACT! lokal und ACT! Web."),
        };
    }

    /// <summary>The directory source the settings select ("auto" is the portal once a tenant is set).</summary>
    private static string SelectedSource(ConnectorSettings settings) =>
        ContactDirectorySourceModes.NormalizeSelection(settings.ContactSyncDirectorySource, settings.TenantIdentifier);

    /// <summary>The sync query and the source's own limit (the limits name the ACT! sources act-local and act-web).</summary>
    private static ContactDirectoryFetchRequest SyncRequest(ConnectorSettings settings, string source) => new()
    {
        Query = string.IsNullOrWhiteSpace(settings.ContactSyncQuery) ? "*" : settings.ContactSyncQuery.Trim(),
        Take = settings.ResolveContactSyncMaxItems(source switch
        {
            ContactDirectorySourceModes.ActSdk => "act-local",
            ContactDirectorySourceModes.ActWebApi => "act-web",
            _ => source,
        }),
    };

    /// <summary>
    /// "auto" means nothing is selected and fails without a fetch; every other source goes to the
    /// shared fetch with OutlookDirectorySourceToken for the Outlook source and
    /// GoogleDirectorySourceToken for all others.
    /// </summary>
    private async Task<ContactDirectoryFetchResult> FetchContactsAsync(
        ConnectorSettings settings,
        string source,
        ContactDirectoryFetchRequest request,
        CancellationToken cancellationToken) => source == ContactDirectorySourceModes.Auto
            ? ContactDirectoryFetchResult.Fail("Es ist keine Kontaktquelle ausgewählt.")
            : await MicroSipContactSyncService.FetchFromSourceAsync(
                source,
                source == ContactDirectorySourceModes.Outlook ? settings.OutlookDirectorySourceToken : settings.GoogleDirectorySourceToken,
                request, portalEventPublisher, actFrameworkDirectoryClient, actWebApiDirectoryClient, cancellationToken);

    /// <summary>
    /// The results of the slow status parts, kept between full status runs; all fields besides the
    /// line count are nullable, so the initial set holds no probe at all.
    /// </summary>
    private sealed record StatusProbes(
        int AvailableTapiLineCount,
        ConnectorActionResult? ActLocalInstallationProbe,
        ConnectorActionResult? ActPluginProbe,
        string? ActPluginVersion,
        string? ActPluginDirectory,
        AiSettingsStatusSnapshot? AiSettings,
        ResolvedComplianceSettings? ComplianceSettings,
        TranscriptionQuotaStatus? TranscriptionQuotaStatus,
        VirtualAudioAdapterStatusSnapshot? VirtualAudioAdapterStatus);
}
