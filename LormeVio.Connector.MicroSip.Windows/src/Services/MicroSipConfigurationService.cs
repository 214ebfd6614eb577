using System.Text;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// MicroSIP's configuration file (microsip.ini beside the program, the portable layout, or in the
/// user's MicroSIP folder): reads its accounts, writes the connector's settings into it and finds
/// and consolidates the installations on this machine.
/// </summary>
public sealed class MicroSipConfigurationService(
    IConnectorSettingsStore settingsStore,
    IAudioDeviceCatalogService audioDeviceCatalog,
    IOptions<ConnectorSiteOptions> siteOptions,
    ILogger<MicroSipConfigurationService> logger) : IMicroSipConfigurationService
{
    public const string ConfigurationFileName = "microsip.ini";
    private const string SettingsSection = "Settings";
    private const string AccountSectionPrefix = "Account";
    private const string CustomPresetId = "custom";

    /// <summary>
    /// MicroSIP runs these with the caller's number appended; each names its hook event. An arriving
    /// call is the hook's call-start (ringing signal, ACT! on an incoming call); a call that starts or
    /// is answered, in either direction, counts as answered.
    /// </summary>
    private static readonly (string Key, string EventType)[] HookCommands =
    [
        ("cmdIncomingCall", "call-start"),
        ("cmdCallStart", "call-answer"),
        ("cmdCallAnswer", "call-answer"),
        ("cmdCallBusy", "call-busy"),
        ("cmdCallEnd", "call-end"),
    ];

    private static readonly Lazy<IReadOnlyList<SipProviderPreset>> BuiltInPresets = new(LoadBuiltInPresets);

    /// <summary>
    /// The preset whose server or domain the host belongs to (equal, or a sub-domain of it), with
    /// its provider name; otherwise the custom preset with the fallback name.
    /// </summary>
    public static (string PresetId, string Provider) DetectImportPreset(string host, string server, string displayNameFallback)
    {
        static bool Belongs(string? candidate, string suffix) =>
            !string.IsNullOrWhiteSpace(candidate) && !string.IsNullOrWhiteSpace(suffix)
            && (candidate.Trim().Equals(suffix, StringComparison.OrdinalIgnoreCase)
                || candidate.Trim().EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase));

        var preset = BuiltInPresets.Value.FirstOrDefault(p =>
            new[] { p.DefaultServer, p.DefaultDomain }.Any(suffix => Belongs(host, suffix) || Belongs(server, suffix)));
        return preset is null
            ? (CustomPresetId, displayNameFallback)
            : (preset.Id, string.IsNullOrWhiteSpace(preset.ProviderName) ? preset.DisplayName : preset.ProviderName);
    }

    /// <summary>
    /// "import-&lt;n&gt;-&lt;provider&gt;-&lt;user&gt;-&lt;host&gt;" in lower case with runs of other
    /// characters as one dash, e.g. "import-1-sipgate-1001-sipgate-de".
    /// </summary>
    public static string BuildImportedProfileId(int index, string provider, string user, string host)
    {
        var builder = new StringBuilder();
        foreach (var character in $"import-{index}-{provider}-{user}-{host}")
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        return builder.ToString().Trim('-');
    }

    /// <summary>The per-user MicroSIP folder that the connector installs into and manages.</summary>
    public static string ResolveManagedInstallDirectory() =>
        Path.Combine(ConnectorStoragePaths.ResolveSharedRoot(), "MicroSIP");

    /// <summary>
    /// microsip.ini beside the program (portable) or, for an installed MicroSIP, in the user's
    /// application-data MicroSIP folder; null when neither exists.
    /// </summary>
    internal static string? ResolveConfigurationPath(string? executablePath)
    {
        var directory = string.IsNullOrWhiteSpace(executablePath) ? null : Path.GetDirectoryName(Path.GetFullPath(executablePath));
        string[] candidates =
        [
            directory is null ? string.Empty : Path.Combine(directory, ConfigurationFileName),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MicroSIP", ConfigurationFileName),
        ];
        return candidates.FirstOrDefault(path => path.Length > 0 && File.Exists(path));
    }

    public async Task<string?> ResolveConfigurationPathAsync(CancellationToken cancellationToken) =>
        ResolveConfigurationPath((await settingsStore.GetAsync(cancellationToken)).MicroSipExecutablePath);

    public async Task<MicroSipProfileImportSnapshot> TryReadProfilesAsync(CancellationToken cancellationToken)
    {
        var path = await ResolveConfigurationPathAsync(cancellationToken);
        if (path is null)
        {
            return new MicroSipProfileImportSnapshot();
        }

        MicroSipIniFile ini;
        try
        {
            ini = MicroSipIniFile.Load(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "MicroSIP-Konfiguration {Path} konnte nicht gelesen werden.", path);
            return new MicroSipProfileImportSnapshot { ConfigurationPath = path };
        }

        var profiles = new List<MicroSipProfileSettings>();
        foreach (var accountId in AccountIds(ini).Order())
        {
            string Value(string key) => ini.Get(AccountSectionPrefix + accountId, key) ?? string.Empty;
            var (server, domain, user) = (Value("server"), Value("domain"), Value("username"));
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(server + domain))
            {
                continue;
            }

            var host = string.IsNullOrWhiteSpace(domain) ? server : domain;
            var label = Value("label");
            var (presetId, provider) = DetectImportPreset(host, server, string.IsNullOrWhiteSpace(label) ? "MicroSIP-Import" : label);
            profiles.Add(new MicroSipProfileSettings
            {
                ProfileId = BuildImportedProfileId(accountId, provider, user, host),
                AccountId = accountId,
                SipProvider = provider,
                SipProviderPresetId = presetId,
                SipServer = server,
                SipDomain = domain,
                SipUsername = user,
                SipAuthId = Value("authID"),
                SipPassword = Value("password"),
                SipDisplayName = Value("displayName"),
                SipProxy = Value("proxy"),
                SipTransport = string.IsNullOrWhiteSpace(Value("transport")) ? "udp" : Value("transport").ToLowerInvariant(),
                SipVoicemailNumber = Value("voicemailNumber"),
            });
        }

        var activeAccount = int.TryParse(ini.Get(SettingsSection, "accountId"), out var id) ? id : 0;
        return new MicroSipProfileImportSnapshot
        {
            ConfigurationPath = path,
            ActiveProfileId = (profiles.FirstOrDefault(p => p.AccountId == activeAccount) ?? profiles.FirstOrDefault())?.ProfileId ?? string.Empty,
            Profiles = profiles,
        };
    }

    /// <summary>
    /// Writes the profiles as MicroSIP accounts (the active one as MicroSIP's account), the audio
    /// devices, the managed recording, MicroSIP's own update check, the language and the call-event
    /// hooks into microsip.ini; every other key in the file stays as it is.
    /// </summary>
    public async Task<ConnectorActionResult> ApplyCurrentSettingsAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var path = ResolveConfigurationPath(settings.MicroSipExecutablePath)
            ?? (File.Exists(settings.MicroSipExecutablePath)
                ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settings.MicroSipExecutablePath))!, ConfigurationFileName)
                : null);
        if (path is null)
        {
            return ConnectorActionResult.Fail("MicroSIP wurde nicht gefunden — es gibt keine Konfiguration, die geschrieben werden könnte.");
        }

        try
        {
            var ini = MicroSipIniFile.Load(path);
            // A profile without user name or server is not an account MicroSIP could register.
            var profiles = settings.MicroSipProfiles
                .Where(p => !string.IsNullOrWhiteSpace(p.SipUsername) && !string.IsNullOrWhiteSpace(p.SipServer + p.SipDomain))
                .ToArray();
            foreach (var stale in AccountIds(ini).Except(profiles.Select(p => p.AccountId)).ToList())
            {
                ini.RemoveSection(AccountSectionPrefix + stale);
            }

            foreach (var profile in profiles)
            {
                var section = AccountSectionPrefix + profile.AccountId;
                ini.Set(section, "label", string.IsNullOrWhiteSpace(profile.SipDisplayName) ? profile.SipUsername : profile.SipDisplayName);
                ini.Set(section, "server", profile.SipServer);
                ini.Set(section, "proxy", profile.SipProxy);
                ini.Set(section, "domain", profile.SipDomain);
                ini.Set(section, "username", profile.SipUsername);
                ini.Set(section, "password", profile.SipPassword);
                ini.Set(section, "authID", profile.SipAuthId);
                ini.Set(section, "displayName", profile.SipDisplayName);
                ini.Set(section, "transport", profile.SipTransport);
                ini.Set(section, "voicemailNumber", profile.SipVoicemailNumber);
            }

            var active = profiles.FirstOrDefault(p =>
                string.Equals(p.ProfileId, settings.ActiveMicroSipProfileId, StringComparison.OrdinalIgnoreCase));
            ini.Set(SettingsSection, "accountId", active?.AccountId.ToString());
            ApplyAudioDevices(ini, settings);
            if (settings.EnableLormeVioManagedRecording)
            {
                var recordings = CallRecordingForwarder.ResolveRecordingDirectory(settings);
                Directory.CreateDirectory(recordings);
                ini.Set(SettingsSection, "recordingPath", recordings);
                ini.Set(SettingsSection, "recordingFormat", settings.CallRecordingFormat);
                ini.Set(SettingsSection, "autoRecording", settings.EnableCallRecording ? "1" : "0");
            }

            ini.Set(SettingsSection, "updatesInterval", settings.DisableMicroSipOwnUpdateCheck ? "never" : null);
            ini.Set(SettingsSection, "language", settings.MicroSipLanguagePresetId is "default" or "" ? null : settings.MicroSipLanguagePresetId);
            if (!string.IsNullOrWhiteSpace(siteOptions.Value.Url))
            {
                var script = WriteHookScript(Path.GetDirectoryName(path)!, siteOptions.Value.Url);
                foreach (var (key, eventType) in HookCommands)
                {
                    ini.Set(SettingsSection, key, $"\"{script}\" {eventType}");
                }
            }

            ini.Save(path);
            logger.LogInformation("MicroSIP-Konfiguration {Path} geschrieben ({Count} Konten).", path, profiles.Length);
            return ConnectorActionResult.Ok($"MicroSIP-Konfiguration geschrieben: {path}",
                new Dictionary<string, string> { ["configurationPath"] = path });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "MicroSIP-Konfiguration {Path} konnte nicht geschrieben werden.", path);
            return ConnectorActionResult.Fail($"MicroSIP-Konfiguration konnte nicht geschrieben werden: {exception.Message}");
        }
    }

    /// <summary>
    /// The configured program, the managed folder, and MicroSIP's usual per-machine and per-user
    /// install folders, each as found on disk.
    /// </summary>
    public async Task<IReadOnlyCollection<MicroSipInstallationInfo>> ScanInstallationsAsync(CancellationToken cancellationToken)
    {
        var configured = (await settingsStore.GetAsync(cancellationToken)).MicroSipExecutablePath;
        var configuredPath = string.IsNullOrWhiteSpace(configured) ? null : Path.GetFullPath(configured);
        var managedDirectory = ResolveManagedInstallDirectory();
        var managed = Directory.Exists(managedDirectory) ? MicroSipInstallerService.ResolveExtractedExecutable(managedDirectory) : null;
        string?[] candidates =
        [
            configured,
            managed,
            .. new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData }
                .Select(Environment.GetFolderPath)
                .Where(folder => folder.Length > 0)
                .Select(folder => Path.Combine(folder, "MicroSIP", "microsip.exe")),
        ];

        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Select(path => Path.GetFullPath(path!))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => new MicroSipInstallationInfo(
                path,
                MicroSipInstallerService.TryReadFileVersion(path),
                ResolveConfigurationPath(path),
                IsConfigured: string.Equals(path, configuredPath, StringComparison.OrdinalIgnoreCase),
                IsManaged: string.Equals(path, managed, StringComparison.OrdinalIgnoreCase),
                IsRunning: MicroSipProcessService.IsProgramRunning(path)))
            .ToArray();
    }

    /// <summary>
    /// Keeps one installation (the configured one, else the managed one, else the first found),
    /// points the settings at it and gives it a configuration from another installation when it has
    /// none. The other installations are listed and left on disk.
    /// </summary>
    public async Task<MicroSipConsolidationResult> ConsolidateInstallationsAsync(CancellationToken cancellationToken)
    {
        var installations = await ScanInstallationsAsync(cancellationToken);
        var target = installations.FirstOrDefault(i => i.IsConfigured)
            ?? installations.FirstOrDefault(i => i.IsManaged)
            ?? installations.FirstOrDefault();
        if (target is null)
        {
            return new MicroSipConsolidationResult(false, "Keine MicroSIP-Installation gefunden.", null, []);
        }

        var others = installations.Where(i => i != target).Select(i => i.ExecutablePath).ToArray();
        try
        {
            if (target.ConfigurationPath is null && installations.FirstOrDefault(i => i.ConfigurationPath is not null) is { } source)
            {
                File.Copy(source.ConfigurationPath!, Path.Combine(Path.GetDirectoryName(target.ExecutablePath)!, ConfigurationFileName));
            }

            var settings = await settingsStore.GetAsync(cancellationToken);
            if (!target.IsConfigured)
            {
                await settingsStore.SaveAsync(settings with { MicroSipExecutablePath = target.ExecutablePath }, cancellationToken);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "MicroSIP-Installationen konnten nicht zusammengeführt werden.");
            return new MicroSipConsolidationResult(false, $"Zusammenführen fehlgeschlagen: {exception.Message}", target.ExecutablePath, others);
        }

        return new MicroSipConsolidationResult(true,
            $"MicroSIP unter {target.ExecutablePath} wird verwendet; {others.Length} weitere Installationen bleiben unverändert.",
            target.ExecutablePath, others);
    }

    private static IEnumerable<int> AccountIds(MicroSipIniFile ini) =>
        ini.SectionNames
            .Where(name => name.StartsWith(AccountSectionPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(name => int.TryParse(name[AccountSectionPrefix.Length..], out var id) ? id : 0)
            .Where(id => id > 0);

    /// <summary>
    /// MicroSIP names its devices; the LormeVio wave mapper devices when preferred, else the names
    /// of the chosen devices (Core Audio, Windows only). A blank choice is the system default.
    /// </summary>
    private void ApplyAudioDevices(MicroSipIniFile ini, ConnectorSettings settings)
    {
        (string Key, string DeviceId, string WaveMapper)[] devices =
        [
            ("audioRingDevice", settings.MicroSipAudioRingDeviceId, LormeVioWaveMapperDeviceNames.Speaker),
            ("audioOutputDevice", settings.MicroSipAudioOutputDeviceId, LormeVioWaveMapperDeviceNames.Speaker),
            ("audioInputDevice", settings.MicroSipAudioInputDeviceId, LormeVioWaveMapperDeviceNames.Microphone),
        ];
        foreach (var (key, deviceId, waveMapper) in devices)
        {
            if (settings.PreferLormeVioWaveMapperDevices)
            {
                ini.Set(SettingsSection, key, waveMapper);
            }
            else if (string.IsNullOrWhiteSpace(deviceId))
            {
                ini.Set(SettingsSection, key, null);
            }
            else if (OperatingSystem.IsWindows() && audioDeviceCatalog.GetDeviceById(deviceId) is { } device)
            {
                ini.Set(SettingsSection, key, device.DisplayName);
            }
        }
    }

    /// <summary>
    /// The small program that MicroSIP's event commands run: it posts the event and the number it
    /// is given to the connector's hook route (curl ships with Windows 10 and later).
    /// </summary>
    private static string WriteHookScript(string directory, string connectorUrl)
    {
        var hookUrl = connectorUrl.TrimEnd('/') + "/api/hooks/microsip";
        if (OperatingSystem.IsWindows())
        {
            var cmd = Path.Combine(directory, "lormevio-hook.cmd");
            File.WriteAllText(cmd, "@echo off\r\ncurl.exe -s -X POST -H \"Content-Type: application/json\" "
                + $"-d \"{{\\\"eventType\\\":\\\"%~1\\\",\\\"parameter\\\":\\\"%~2\\\"}}\" \"{hookUrl}\" >nul\r\n");
            return cmd;
        }

        var script = Path.Combine(directory, "lormevio-hook.sh");
        File.WriteAllText(script, "#!/bin/sh\nexec curl -s -X POST -H 'Content-Type: application/json' "
            + $"-d \"{{\\\"eventType\\\":\\\"$1\\\",\\\"parameter\\\":\\\"$2\\\"}}\" '{hookUrl}' >/dev/null\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    private static IReadOnlyList<SipProviderPreset> LoadBuiltInPresets()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Data", "sip-provider-presets.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<List<SipProviderPreset>>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? []
            : [];
    }
}

/// <summary>One MicroSIP installation found on this machine.</summary>
public sealed record MicroSipInstallationInfo(
    string ExecutablePath,
    string? Version,
    string? ConfigurationPath,
    bool IsConfigured,
    bool IsManaged,
    bool IsRunning);

/// <summary>The installation kept by a consolidation and the others that were found.</summary>
public sealed record MicroSipConsolidationResult(
    bool Success,
    string Message,
    string? ExecutablePath,
    IReadOnlyCollection<string> OtherInstallations);

/// <summary>
/// An ini file as MicroSIP keeps it: [sections] of key=value lines, read and written in order;
/// lines this class does not change are kept. Written as UTF-16 with a byte-order mark, which
/// Windows' profile functions read as Unicode.
/// </summary>
internal sealed class MicroSipIniFile
{
    private readonly List<(string Name, List<string> Lines)> _sections = [];

    public IEnumerable<string> SectionNames => _sections.Select(s => s.Name).Where(n => n.Length > 0);

    public static MicroSipIniFile Load(string path)
    {
        var ini = new MicroSipIniFile();
        var current = ini.Section(string.Empty, create: true)!;
        foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : [])
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
            {
                current = ini.Section(trimmed[1..^1].Trim(), create: true)!;
            }
            else
            {
                current.Add(line);
            }
        }

        return ini;
    }

    public string? Get(string section, string key) =>
        Section(section, create: false)?.Select(Split)
            .FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Sets the key, or removes it when the value is null.</summary>
    public void Set(string section, string key, string? value)
    {
        var lines = Section(section, create: value is not null);
        if (lines is null)
        {
            return;
        }

        var index = lines.FindIndex(line => string.Equals(Split(line).Key, key, StringComparison.OrdinalIgnoreCase));
        if (value is null)
        {
            if (index >= 0)
            {
                lines.RemoveAt(index);
            }
        }
        else if (index >= 0)
        {
            lines[index] = $"{key}={value}";
        }
        else
        {
            lines.Add($"{key}={value}");
        }
    }

    public void RemoveSection(string section) =>
        _sections.RemoveAll(s => string.Equals(s.Name, section, StringComparison.OrdinalIgnoreCase));

    public void Save(string path)
    {
        var text = new StringBuilder();
        foreach (var (name, lines) in _sections)
        {
            if (name.Length > 0)
            {
                text.Append('[').Append(name).Append("]\r\n");
            }

            foreach (var line in lines)
            {
                text.Append(line).Append("\r\n");
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.ToString(), Encoding.Unicode);
    }

    private List<string>? Section(string name, bool create)
    {
        var found = _sections.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)).Lines;
        if (found is null && create)
        {
            found = [];
            _sections.Add((name, found));
        }

        return found;
    }

    private static (string Key, string Value) Split(string line)
    {
        var separator = line.IndexOf('=');
        return separator <= 0 ? (string.Empty, string.Empty) : (line[..separator].Trim(), line[(separator + 1)..].Trim());
    }
}
