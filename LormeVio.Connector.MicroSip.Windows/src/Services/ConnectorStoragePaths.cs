/*
 * Computes where the connector keeps its files and folders. It only builds path strings and
 * creates nothing on disk. Every resolver goes through ResolveSharedRoot. Most also pass through
 * ResolveSharedDataRoot, which adds the "data" subfolder, while Contacts.xml and the Recordings
 * folder sit directly in the shared root. The optional arguments are handed down unchanged, so
 * callers must pass the same values to every resolver to keep all paths in one tree. Only the
 * settings file can be moved elsewhere by a configured value, which ResolveConfiguredPath expands
 * and makes absolute.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Zentrale Pfadauflösung für GALSAZA- und MicroSIP-Connectordaten.
/// Ziel: Alle Daten liegen unter einem verschiebbaren gemeinsamen Stammordner (%LocalAppData%\LormeVio Bridge\...).
/// </summary>
internal static class ConnectorStoragePaths
{
    /// <summary>
    /// Appended only in the LocalAppData branch. In the fallback branch no such folder is added, so
    /// data lands in the app base directory's own "data" subfolder.
    /// </summary>
    private const string SharedRootDirectoryName = "LormeVio Bridge";
    /// <summary>
    /// Subfolder holding the JSON state files and caches; ResolveSharedDataRoot appends it to the
    /// shared root.
    /// </summary>
    private const string DataDirectoryName = "data";

    /// <summary>
    /// The shared root is "%LocalAppData%\LormeVio Bridge"; only when no LocalAppData path can be
    /// found does it fall back to the full path of the app base directory itself, with no subfolder
    /// added.
    /// </summary>
    public static string ResolveSharedRoot(string? appBaseDirectory = null, string? localApplicationDataPath = null)
    {
        // A non-blank override beats the system lookup and is trimmed. Unlike the fallback branch
        // it is not passed through GetFullPath, so a relative override stays relative. Example: "
        // D:\Local " gives "D:\Local\LormeVio Bridge".
        var localAppData = string.IsNullOrWhiteSpace(localApplicationDataPath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : localApplicationDataPath.Trim();
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            return Path.Combine(localAppData, SharedRootDirectoryName);
        }

        // appBaseDirectory is consulted only here; whenever a LocalAppData path is available, it
        // is ignored.
        var baseDirectory = string.IsNullOrWhiteSpace(appBaseDirectory)
            ? AppContext.BaseDirectory
            : appBaseDirectory.Trim();
        return Path.GetFullPath(baseDirectory);
    }

    /// <summary>
    /// Example: with the shared root "D:\Local\LormeVio Bridge" this returns "D:\Local\LormeVio
    /// Bridge\data".
    /// </summary>
    public static string ResolveSharedDataRoot(string? appBaseDirectory = null, string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedRoot(appBaseDirectory, localApplicationDataPath),
            DataDirectoryName);

    public static string ResolveSettingsFilePath(
        string? configuredSettingsFilePath,
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
    {
        // A configured path leaves the shared tree entirely, and the app base and LocalAppData
        // arguments are then ignored.
        if (!string.IsNullOrWhiteSpace(configuredSettingsFilePath))
        {
            return ResolveConfiguredPath(configuredSettingsFilePath);
        }

        return Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "connector-settings.json");
    }

    /// <summary>
    /// Returns a directory rather than a file. As with every resolver here, callers must create it
    /// before use.
    /// </summary>
    public static string ResolveWebView2UserDataDirectory(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "webview2");

    public static string ResolveActCallHistoryFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "act-call-history.json");

    public static string ResolveLocalContactsFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "local-contacts.json");

    public static string ResolvePrivateContactsFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "private-contacts.json");

    public static string ResolveCallListsFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "call-lists.json");

    public static string ResolveRecordingUploadStateFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "recording-upload-state.json");

    public static string ResolveRecordingAiArtifactRootPath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "recording-ai");

    public static string ResolveTranscriptionUsageFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "transcription-usage.json");

    public static string ResolveTranscriptionCacheDirectory(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "transcript-cache");

    public static string ResolveCallProtocolHistoryFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "call-protocol-history.json");

    public static string ResolvePortalAiSettingsCacheFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "portal-ai-settings-cache.json");

    public static string ResolveCustomSipProviderCatalogPath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "custom-sip-provider-presets.json");

    /// <summary>
    /// Unlike the JSON files, Contacts.xml lies in the shared root beside "data", not inside it.
    /// </summary>
    public static string ResolveSharedMicroSipContactsFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedRoot(appBaseDirectory, localApplicationDataPath),
            "Contacts.xml");

    /// <summary>
    /// Same level as Contacts.xml: directly under the shared root, not under the data folder.
    /// </summary>
    public static string ResolveSharedRecordingsRootPath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedRoot(appBaseDirectory, localApplicationDataPath),
            "Recordings");

    public static string ResolvePendingCallsDirectory(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "pending-calls");

    public static string ResolvePermissionsCacheFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "portal-permissions-cache.json");

    public static string ResolveLicenseStateFilePath(
        string? appBaseDirectory = null,
        string? localApplicationDataPath = null)
        => Path.Combine(
            ResolveSharedDataRoot(appBaseDirectory, localApplicationDataPath),
            "license-state.json");

    /// <summary>
    /// Requires a non-null argument; ResolveSettingsFilePath calls it only with non-blank values.
    /// </summary>
    public static string ResolveConfiguredPath(string configuredPath)
    {
        // The order matters: outer whitespace is trimmed first, then every leading and trailing
        // double quote, then %VAR% tokens are expanded, with unknown variables left as literal
        // text. Example: '  "%TEMP%\s.json"  ' becomes '%TEMP%\s.json' and then the expanded temp
        // path. Whitespace inside the quotes survives because it is trimmed before the quotes are
        // removed.
        var expanded = Environment.ExpandEnvironmentVariables(configuredPath.Trim().Trim('"'));
        // A relative result resolves against the process's current directory, not against the app
        // base directory.
        return Path.GetFullPath(expanded);
    }
}
