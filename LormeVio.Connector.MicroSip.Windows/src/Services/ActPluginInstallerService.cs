/*
 * Installs a two-file plugin bundle into every plugin folder found for supported host-application
 * installations. InstallAsync works in a fixed order: it locates the bundle and checks its files,
 * and gets targets from the injected resolver or from registry and filesystem discovery. It then
 * force-stops known host processes with taskkill and deletes DependentDlls.xml files under app
 * data and the install roots, before copying files into each target. Each target is classified as
 * installed, locked or failed. Every exit goes through Finish, which records the result on the
 * optional runtime state before returning an already completed task, so all work runs
 * synchronously on the caller's thread.
 */
using System.Diagnostics;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Win32;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class ActPluginInstallerService : IActPluginInstallerService
{
    /// <summary>
    /// Used both to check the source bundle and to verify each target after copying, so a name
    /// added here must also exist in the bundle or the bundle is reported incomplete.
    /// </summary>
    private static readonly string[] RequiredPluginFiles =
    [
        "LormeVio.dll",
        "LormeVio.plugin.json"
    ];

    /// <summary>
    /// Tried on every key visited by the registry tree walk; each string value that resolves to an
    /// existing, supported directory can add a target.
    /// </summary>
    private static readonly string[] CandidateInstallValueNames =
    [
        "InstallPath",
        "InstallLocation",
        "InstallDir",
        "Path",
        "AppPath"
    ];

    /// <summary>
    /// Passed one at a time to taskkill /IM, so each name is reported separately as stopped, not
    /// running or failed.
    /// </summary>
    private static readonly string[] ActProcessImageNames =
    [
        "ActSage.exe",
        "Act!.exe",
        "ACT! for Windows.exe",
        "Act.exe"
    ];

    private readonly ILogger<ActPluginInstallerService> _logger;
    /// <summary>
    /// Optional; when null, Finish only returns the result and records it nowhere.
    /// </summary>
    private readonly IConnectorRuntimeState? _runtimeState;
    private readonly string _appBaseDirectory;
    /// <summary>
    /// Injection point for tests; the default reads the live registry and disk through
    /// DiscoverInstallationTargets.
    /// </summary>
    private readonly Func<IReadOnlyCollection<ActPluginInstallationTarget>> _targetResolver;

    public ActPluginInstallerService(
        ILogger<ActPluginInstallerService> logger,
        IConnectorRuntimeState? runtimeState = null,
        string? appBaseDirectory = null,
        Func<IReadOnlyCollection<ActPluginInstallationTarget>>? targetResolver = null)
    {
        _logger = logger;
        _runtimeState = runtimeState;
        // Every bundle candidate path is built relative to this directory.
        _appBaseDirectory = appBaseDirectory ?? AppContext.BaseDirectory;
        _targetResolver = targetResolver ?? DiscoverInstallationTargets;
    }

    public Task<ConnectorActionResult> InstallAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, before each target, before each taskkill and before
        // each file deletion, so work already started on one item always finishes.
        cancellationToken.ThrowIfCancellationRequested();

        var bundleDirectory = ResolveBundleDirectory();
        if (bundleDirectory is null)
        {
            // The reported expected directory is always the deployed layout, even though two
            // build-output folders were also probed.
            return Finish(ConnectorActionResult.Fail(
                "Das ACT!-Plugin-Bundle wurde in der Bridge nicht gefunden. Bitte die Bridge neu bauen oder neu ausrollen.",
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["expectedBundleDirectory"] = Path.Combine(_appBaseDirectory, "ActPluginBundle")
                }));
        }

        var bundleFiles = ResolveBundleFiles(bundleDirectory);
        if (bundleFiles is null)
        {
            return Finish(ConnectorActionResult.Fail(
                "Das ACT!-Plugin-Bundle ist unvollständig. Erwartet werden LormeVio.dll und LormeVio.plugin.json.",
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["bundleDirectory"] = bundleDirectory
                }));
        }

        // The resolver runs once per install; with the default it yields targets sorted by product
        // name, then plugin directory.
        var targetsList = _targetResolver();
        if (targetsList.Count is 0)
        {
            return Finish(ConnectorActionResult.Fail(
                "Es wurden keine ACT!-Installationen gefunden. Bitte ACT! for Web oder ACT! for Windows prüfen.",
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["bundleDirectory"] = bundleDirectory
                }));
        }

        // Details accumulate across all later steps, so every later failure result also carries
        // the bundle and target information.
        var details = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["bundleDirectory"] = bundleDirectory,
            ["bundleFiles"] = string.Join(" | ", bundleFiles.Select(Path.GetFileName)),
            ["detectedTargets"] = string.Join(" | ", targetsList.Select(target => $"{target.ProductName}: {target.PluginDirectory}"))
        };

        // Processes are stopped before cleanup and copying so their files are released; stop
        // failures are only recorded, and a still-running process then shows up later as a locked
        // target.
        var stopResult = StopActProcessesForUpdate(cancellationToken);
        details["actProcessesStopped"] = stopResult.Stopped.Count == 0 ? "(keine)" : string.Join(" | ", stopResult.Stopped);
        details["actProcessesNotRunning"] = stopResult.NotRunning.Count == 0 ? "(keine)" : string.Join(" | ", stopResult.NotRunning);
        if (stopResult.Failed.Count > 0)
        {
            details["actProcessStopFailed"] = string.Join(" | ", stopResult.Failed);
        }

        var dependentDllCandidates = ResolveDependentDllCandidates(targetsList);
        details["dependentDllCandidates"] = dependentDllCandidates.Count == 0 ? "(keine)" : string.Join(" | ", dependentDllCandidates);
        // Missing cache files are expected, but any deletion failure aborts before anything is
        // copied.
        var dependentDllCleanup = DeleteDependentDllFiles(dependentDllCandidates, cancellationToken);
        details["dependentDllDeleted"] = dependentDllCleanup.Deleted.Count == 0 ? "(keine)" : string.Join(" | ", dependentDllCleanup.Deleted);
        details["dependentDllMissing"] = dependentDllCleanup.Missing.Count == 0 ? "(keine)" : string.Join(" | ", dependentDllCleanup.Missing);
        if (dependentDllCleanup.Failed.Count > 0)
        {
            details["dependentDllDeleteFailed"] = string.Join(" | ", dependentDllCleanup.Failed);
            return Finish(ConnectorActionResult.Fail(
                "DependentDlls.xml konnte nicht sauber gelöscht werden. Bitte ACT! komplett beenden und den Installvorgang erneut ausführen.",
                details));
        }

        var installedTargets = new List<string>();
        var lockedTargets = new List<string>();
        var failedTargets = new List<string>();

        // Each target has its own try block, so one failing folder does not prevent installation
        // into the others.
        foreach (var target in targetsList)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Needed because ResolvePluginDirectories can return a Plugins path that does not
                // exist yet.
                Directory.CreateDirectory(target.PluginDirectory);

                foreach (var file in bundleFiles)
                {
                    var destination = Path.Combine(target.PluginDirectory, Path.GetFileName(file));
                    // Overwrite allows reinstalling over an older copy; only the file name is
                    // kept, so the bundle layout is flattened into the plugin folder.
                    File.Copy(file, destination, overwrite: true);
                }

                // Presence is checked by name only, not by content or size.
                if (!HasRequiredPluginFiles(target.PluginDirectory))
                {
                    failedTargets.Add($"{target.PluginDirectory} (Dateiprüfung fehlgeschlagen)");
                    continue;
                }

                installedTargets.Add(target.PluginDirectory);
            }
            catch (IOException exception) when (IsSharingViolation(exception))
            {
                // Only the exact sharing-violation HResult lands here; other IOExceptions fall
                // through to the general catch as failed targets.
                _logger.LogWarning(exception, "ACT! plugin target is locked: {PluginDirectory}", target.PluginDirectory);
                lockedTargets.Add(target.PluginDirectory);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "ACT! plugin install failed for {PluginDirectory}", target.PluginDirectory);
                failedTargets.Add($"{target.PluginDirectory} ({exception.Message})");
            }
        }

        // With no successful target, the locked message takes precedence; in that branch
        // failedTargets is not added to the details.
        if (installedTargets.Count == 0)
        {
            if (lockedTargets.Count > 0)
            {
                details["lockedTargets"] = string.Join(" | ", lockedTargets);
                return Finish(ConnectorActionResult.Fail(
                    "Die ACT!-Plugin-Dateien konnten nicht kopiert werden, weil ACT! oder ein Plugin-Prozess die DLL weiter verwendet. Bitte ACT! schließen und den Install-Button erneut ausführen.",
                    details));
            }

            if (failedTargets.Count > 0)
            {
                details["failedTargets"] = string.Join(" | ", failedTargets);
            }

            return Finish(ConnectorActionResult.Fail(
                "Das ACT!-Plugin konnte in keinen gefundenen Plugins-Ordner kopiert werden.",
                details));
        }

        details["installedTargets"] = string.Join(" | ", installedTargets);
        if (lockedTargets.Count > 0)
        {
            details["lockedTargets"] = string.Join(" | ", lockedTargets);
        }

        if (failedTargets.Count > 0)
        {
            details["failedTargets"] = string.Join(" | ", failedTargets);
        }

        // Example: two installed and one locked gives "teilweise installiert (2 erfolgreich, 1
        // gesperrt, 0 fehlgeschlagen)"; a partial install is still returned as Ok.
        var message = lockedTargets.Count == 0 && failedTargets.Count == 0
            ? $"ACT!-Plugin wurde in {installedTargets.Count} Plugins-Ordner installiert."
            : $"ACT!-Plugin wurde teilweise installiert ({installedTargets.Count} erfolgreich, {lockedTargets.Count} gesperrt, {failedTargets.Count} fehlgeschlagen).";

        return Finish(ConnectorActionResult.Ok(
            message,
            details));
    }

    /// <summary>
    /// Single exit point for InstallAsync, so the runtime state always holds the most recent
    /// outcome, success or failure.
    /// </summary>
    private Task<ConnectorActionResult> Finish(ConnectorActionResult result)
    {
        _runtimeState?.SetLastActPluginInstall(result);
        return Task.FromResult(result);
    }

    private string? ResolveBundleDirectory()
    {
        // The first entry is the deployed layout; the other two climb four levels to a sibling
        // project's build output, Debug before Release. For example, a base of
        // <root>\App\bin\Debug\<tfm>\ leads to <root>\LormeVio.Act.Plugin\bin\Debug\net48.
        var candidates = new[]
        {
            Path.Combine(_appBaseDirectory, "ActPluginBundle"),
            Path.GetFullPath(Path.Combine(_appBaseDirectory, "..", "..", "..", "..", "LormeVio.Act.Plugin", "bin", "Debug", "net48")),
            Path.GetFullPath(Path.Combine(_appBaseDirectory, "..", "..", "..", "..", "LormeVio.Act.Plugin", "bin", "Release", "net48"))
        };

        // The first existing directory wins even if it lacks the files; ResolveBundleFiles then
        // reports it as incomplete rather than trying the next candidate.
        return candidates.FirstOrDefault(Directory.Exists);
    }

    /// <summary>
    /// All-or-nothing: returns full paths in RequiredPluginFiles order, or null if any file is
    /// absent.
    /// </summary>
    private static string[]? ResolveBundleFiles(string bundleDirectory)
    {
        var files = RequiredPluginFiles
            .Select(fileName => Path.Combine(bundleDirectory, fileName))
            .ToArray();

        return files.All(File.Exists) ? files : null;
    }

    /// <summary>
    /// Sources run in a fixed order: 64-bit registry view, then 32-bit, then fixed Program Files
    /// folders. Because AddInstallRoot keeps the first entry per plugin directory, earlier sources
    /// decide the product name and source label of a shared folder.
    /// </summary>
    internal static IReadOnlyCollection<ActPluginInstallationTarget> DiscoverInstallationTargets()
    {
        // Keyed case-insensitively by plugin directory, so paths that differ only in letter case
        // become one target.
        var targets = new Dictionary<string, ActPluginInstallationTarget>(StringComparer.OrdinalIgnoreCase);

        AddRegistryInstallTargets(
            targets,
            RegistryHive.LocalMachine,
            RegistryView.Registry64,
            @"SOFTWARE\ACT\Install",
            "InstallPath",
            "ACT Registry");
        AddActRegistryTreeTargets(targets, RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\ACT");
        AddUninstallTargets(targets, RegistryHive.LocalMachine, RegistryView.Registry64);
        AddRegistryInstallTargets(
            targets,
            RegistryHive.LocalMachine,
            RegistryView.Registry32,
            @"SOFTWARE\ACT\Install",
            "InstallPath",
            "ACT Registry");
        AddActRegistryTreeTargets(targets, RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\ACT");
        AddUninstallTargets(targets, RegistryHive.LocalMachine, RegistryView.Registry32);

        AddFileSystemFallback(
            targets,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ACT", "Act for Web"),
            "Act! for Web");
        AddFileSystemFallback(
            targets,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ACT", "Act for Windows"),
            "Act! for Windows");
        AddFileSystemFallback(
            targets,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ACT", "Act for Windows"),
            "Act! for Windows");

        // Sorting gives a stable target order regardless of which source found each one.
        return targets.Values
            .OrderBy(target => target.ProductName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(target => target.PluginDirectory, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Any exception, such as denied registry access or a failure deep in the walk, is swallowed;
    /// targets already added remain, and the rest of the tree is skipped.
    /// </summary>
    private static void AddActRegistryTreeTargets(
        IDictionary<string, ActPluginInstallationTarget> targets,
        RegistryHive hive,
        RegistryView view,
        string rootKeyPath)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var rootKey = baseKey.OpenSubKey(rootKeyPath);
            if (rootKey is null)
            {
                return;
            }

            AddActRegistryTargetsRecursive(targets, rootKey, view, 0);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing key or value yields a null install root, which AddInstallRoot ignores, so an
    /// absent install entry adds nothing without an error.
    /// </summary>
    private static void AddRegistryInstallTargets(
        IDictionary<string, ActPluginInstallationTarget> targets,
        RegistryHive hive,
        RegistryView view,
        string keyPath,
        string valueName,
        string source)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var key = baseKey.OpenSubKey(keyPath);
            var installRoot = key?.GetValue(valueName) as string;
            var rawProductName = key?.GetValue("Product") as string;
            // The "Product" value and the path together decide the product name; see
            // ClassifyProductName.
            AddInstallRoot(targets, installRoot, ClassifyProductName(rawProductName, installRoot), source);
        }
        catch
        {
        }
    }

    /// <summary>
    /// An exception on one uninstall entry ends the scan for this registry view, but targets added
    /// before it are kept.
    /// </summary>
    private static void AddUninstallTargets(
        IDictionary<string, ActPluginInstallationTarget> targets,
        RegistryHive hive,
        RegistryView view)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstallKey is null)
            {
                return;
            }

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                // A subkey that cannot be opened gives null values, which LooksLikeActInstall
                // rejects.
                using var subKey = uninstallKey.OpenSubKey(subKeyName);
                var displayName = subKey?.GetValue("DisplayName") as string;
                var installLocation = subKey?.GetValue("InstallLocation") as string;
                var publisher = subKey?.GetValue("Publisher") as string;

                if (!LooksLikeActInstall(displayName, publisher))
                {
                    continue;
                }

                AddInstallRoot(
                    targets,
                    installLocation,
                    ClassifyProductName(displayName, installLocation),
                    $"Uninstall:{view}");
            }
        }
        catch
        {
        }
    }

    private static void AddFileSystemFallback(
        IDictionary<string, ActPluginInstallationTarget> targets,
        string installRoot,
        string productName)
    {
        AddInstallRoot(targets, installRoot, productName, "Filesystem");
    }

    /// <summary>
    /// Gate sequence: a non-blank path, an existing directory, and a supported product or path
    /// text; only then are plugin directories added, and existing keys are never overwritten.
    /// </summary>
    private static void AddInstallRoot(
        IDictionary<string, ActPluginInstallationTarget> targets,
        string? installRoot,
        string productName,
        string source)
    {
        if (string.IsNullOrWhiteSpace(installRoot))
        {
            return;
        }

        // Example: "  C:\Apps\Act for Web\  " is trimmed of spaces and trailing separators and
        // becomes "C:\Apps\Act for Web", so registry and fallback spellings of the same folder
        // match.
        var normalizedInstallRoot = Path.GetFullPath(installRoot.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!Directory.Exists(normalizedInstallRoot))
        {
            return;
        }

        // Filters on text only, so an existing folder whose name and product text lack the
        // expected phrases is dropped.
        if (!IsSupportedInstallRoot(productName, normalizedInstallRoot))
        {
            return;
        }

        foreach (var pluginDirectory in ResolvePluginDirectories(normalizedInstallRoot))
        {
            // First source wins; later sources cannot replace its product name or source label.
            if (targets.ContainsKey(pluginDirectory))
            {
                continue;
            }

            targets[pluginDirectory] = new ActPluginInstallationTarget(
                productName,
                normalizedInstallRoot,
                pluginDirectory,
                source);
        }
    }

    /// <summary>
    /// The root is depth 0, so values are read from the root and up to three levels below it; a key
    /// at depth 4 returns immediately.
    /// </summary>
    private static void AddActRegistryTargetsRecursive(
        IDictionary<string, ActPluginInstallationTarget> targets,
        RegistryKey key,
        RegistryView view,
        int depth)
    {
        if (depth > 3)
        {
            return;
        }

        // Computed once per key and combined with each candidate value's path for classification.
        var productName = ResolveRegistryProductName(key);
        foreach (var valueName in CandidateInstallValueNames)
        {
            var installRoot = key.GetValue(valueName) as string;
            AddInstallRoot(
                targets,
                installRoot,
                ClassifyProductName(productName, installRoot),
                $"ACT Registry Tree:{view}");
        }

        // A child that returns null is skipped, but an exception here propagates to
        // AddActRegistryTreeTargets and ends the whole walk.
        foreach (var childName in key.GetSubKeyNames())
        {
            using var childKey = key.OpenSubKey(childName);
            if (childKey is null)
            {
                continue;
            }

            AddActRegistryTargetsRecursive(targets, childKey, view, depth + 1);
        }
    }

    /// <summary>
    /// Yields exactly one path: Plugins if it exists, otherwise APFW\plugins if that exists,
    /// otherwise the not-yet-existing Plugins path, which is created during install.
    /// </summary>
    private static IEnumerable<string> ResolvePluginDirectories(string installRoot)
    {
        var actPluginsDirectory = Path.Combine(installRoot, "Plugins");
        if (Directory.Exists(actPluginsDirectory))
        {
            yield return actPluginsDirectory;
            yield break;
        }

        var actWebPluginsDirectory = Path.Combine(installRoot, "APFW", "plugins");
        if (Directory.Exists(actWebPluginsDirectory))
        {
            yield return actWebPluginsDirectory;
            yield break;
        }

        yield return actPluginsDirectory;
    }

    /// <summary>
    /// Matches display names beginning with "Act!" in any letter case, or publishers containing it;
    /// blank or null inputs never match.
    /// </summary>
    private static bool LooksLikeActInstall(string? displayName, string? publisher)
    {
        var normalizedDisplayName = displayName?.Trim() ?? string.Empty;
        var normalizedPublisher = publisher?.Trim() ?? string.Empty;

        return normalizedDisplayName.StartsWith("Act!", StringComparison.OrdinalIgnoreCase)
               || normalizedDisplayName.StartsWith("ACT!", StringComparison.OrdinalIgnoreCase)
               || normalizedPublisher.Contains("Act!", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The exclusion phrase is checked first and wins. For example, a product "Act! for Windows"
    /// under a root containing "Integration Services Patch" is rejected.
    /// </summary>
    private static bool IsSupportedInstallRoot(string? productName, string installRoot)
    {
        // Joins product name and root, skipping blanks, so a phrase in either part counts.
        var haystack = string.Join(" ", new[] { productName, installRoot }.Where(value => !string.IsNullOrWhiteSpace(value)));

        if (haystack.Contains("integration services patch", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return haystack.Contains("act for web", StringComparison.OrdinalIgnoreCase)
               || haystack.Contains("act! for web", StringComparison.OrdinalIgnoreCase)
               || haystack.Contains("actweb", StringComparison.OrdinalIgnoreCase)
               || haystack.Contains("act for windows", StringComparison.OrdinalIgnoreCase)
               || haystack.Contains("act! for windows", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back through three value names to the last segment of the key's full name; for
    /// example, a key named ...\SOFTWARE\ACT\Install with none of those values yields "Install".
    /// </summary>
    private static string ResolveRegistryProductName(RegistryKey key)
    {
        return key.GetValue("ProductName") as string
            ?? key.GetValue("DisplayName") as string
            ?? key.GetValue("Product") as string
            ?? key.Name.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).LastOrDefault()
            ?? "Act!";
    }

    /// <summary>
    /// "for windows" is tested before the web phrases, so text containing both classifies as
    /// Windows. Example: raw null with root C:\Apps\ActWeb gives "Act! for Web"; otherwise the
    /// trimmed raw name, or "Act!" if it is blank.
    /// </summary>
    private static string ClassifyProductName(string? rawProductName, string? installRoot)
    {
        var haystack = string.Join(" ", new[] { rawProductName, installRoot }.Where(value => !string.IsNullOrWhiteSpace(value)));

        if (haystack.Contains("for windows", StringComparison.OrdinalIgnoreCase))
        {
            return "Act! for Windows";
        }

        if (haystack.Contains("actweb", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("for web", StringComparison.OrdinalIgnoreCase))
        {
            return "Act! for Web";
        }

        return string.IsNullOrWhiteSpace(rawProductName)
            ? "Act!"
            : rawProductName.Trim();
    }

    private static bool IsSharingViolation(IOException exception)
    {
        // unchecked is required because the constant exceeds int.MaxValue; only an exact HResult
        // match counts as a lock.
        const int sharingViolationHResult = unchecked((int)0x80070020);
        return exception.HResult == sharingViolationHResult;
    }

    private static bool HasRequiredPluginFiles(string pluginDirectory)
    {
        foreach (var fileName in RequiredPluginFiles)
        {
            if (!File.Exists(Path.Combine(pluginDirectory, fileName)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Runs taskkill with /F synchronously for each image name and waits for every call to finish
    /// before returning.
    /// </summary>
    private static ActProcessStopResult StopActProcessesForUpdate(CancellationToken cancellationToken)
    {
        var stopped = new List<string>();
        var notRunning = new List<string>();
        var failed = new List<string>();

        foreach (var imageName in ActProcessImageNames)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "taskkill",
                        Arguments = $"/IM \"{imageName}\" /F",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    }
                };

                process.Start();
                // The output text is kept so a non-zero exit can still be classified as not
                // running or reported as a failure.
                var stdout = process.StandardOutput.ReadToEnd();
                var stderr = process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    stopped.Add(imageName);
                    continue;
                }

                var combinedOutput = (stdout + " " + stderr).Trim();
                // Exit code 128 or a known English or German "not found" phrase means the process
                // was not running; any other non-zero exit is a failure.
                if (process.ExitCode == 128 || LooksLikeTaskKillNotFoundMessage(combinedOutput))
                {
                    notRunning.Add(imageName);
                    continue;
                }

                // Example entry: "Act.exe (ExitCode 1: <first three output lines>)".
                failed.Add($"{imageName} (ExitCode {process.ExitCode}: {NormalizeProcessMessage(combinedOutput)})");
            }
            catch (Exception exception)
            {
                // Covers cases where taskkill itself cannot be started; the base exception's
                // message is reported.
                failed.Add($"{imageName} ({exception.GetBaseException().Message})");
            }
        }

        return new ActProcessStopResult(stopped, notRunning, failed);
    }

    /// <summary>
    /// Collects fixed paths under roaming and local app data, every DependentDlls.xml found
    /// recursively under their ACT folders, and two paths per target install root. Paths need not
    /// exist, because deletion sorts out missing files. The set deduplicates full paths
    /// case-insensitively.
    /// </summary>
    private static IReadOnlyCollection<string> ResolveDependentDllCandidates(IReadOnlyCollection<ActPluginInstallationTarget> targets)
    {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        AddDependentDllCandidate(candidates, Path.Combine(roamingAppData, "ACT", "ACT Data", "DependentDlls.xml"));
        AddDependentDllCandidate(candidates, Path.Combine(localAppData, "ACT", "ACT Data", "DependentDlls.xml"));
        AddDependentDllCandidatesFromActDataDirectory(candidates, Path.Combine(roamingAppData, "ACT"));
        AddDependentDllCandidatesFromActDataDirectory(candidates, Path.Combine(localAppData, "ACT"));

        foreach (var target in targets)
        {
            AddDependentDllCandidate(candidates, Path.Combine(target.InstallRoot, "ACT Data", "DependentDlls.xml"));
            AddDependentDllCandidate(candidates, Path.Combine(target.InstallRoot, "APFW", "ACT Data", "DependentDlls.xml"));
        }

        return candidates.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Never stops at the first error; each path ends up in exactly one of deleted, missing or
    /// failed.
    /// </summary>
    private static DependentDllCleanupResult DeleteDependentDllFiles(
        IReadOnlyCollection<string> dependentDllCandidates,
        CancellationToken cancellationToken)
    {
        var deleted = new List<string>();
        var missing = new List<string>();
        var failed = new List<string>();

        foreach (var dependentDllPath in dependentDllCandidates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                if (!File.Exists(dependentDllPath))
                {
                    missing.Add(dependentDllPath);
                    continue;
                }

                File.Delete(dependentDllPath);
                deleted.Add(dependentDllPath);
            }
            catch (Exception exception)
            {
                failed.Add($"{dependentDllPath} ({exception.GetBaseException().Message})");
            }
        }

        return new DependentDllCleanupResult(deleted, missing, failed);
    }

    /// <summary>
    /// Paths that GetFullPath rejects are silently dropped instead of failing discovery.
    /// </summary>
    private static void AddDependentDllCandidate(ISet<string> candidates, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            candidates.Add(Path.GetFullPath(path));
        }
        catch
        {
        }
    }

    /// <summary>
    /// An exception during recursive enumeration, such as an inaccessible subfolder, ends the
    /// search, and files already found are kept.
    /// </summary>
    private static void AddDependentDllCandidatesFromActDataDirectory(ISet<string> candidates, string actRootDirectory)
    {
        if (string.IsNullOrWhiteSpace(actRootDirectory) || !Directory.Exists(actRootDirectory))
        {
            return;
        }

        try
        {
            foreach (var dependentFilePath in Directory.EnumerateFiles(
                         actRootDirectory,
                         "DependentDlls.xml",
                         SearchOption.AllDirectories))
            {
                AddDependentDllCandidate(candidates, dependentFilePath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Plain substring matching on the combined stdout and stderr text, ignoring case.
    /// </summary>
    private static bool LooksLikeTaskKillNotFoundMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("not found", StringComparison.OrdinalIgnoreCase)
               || message.Contains("no running instance", StringComparison.OrdinalIgnoreCase)
               || message.Contains("keine ausführende instanz", StringComparison.OrdinalIgnoreCase)
               || message.Contains("kein prozess", StringComparison.OrdinalIgnoreCase)
               || message.Contains("nicht gefunden", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps at most the first three non-empty lines, trimmed and joined with spaces; for example,
    /// "ERROR: x\r\n\r\nmore" becomes "ERROR: x more".
    /// </summary>
    private static string NormalizeProcessMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "(keine Ausgabe)";
        }

        var parts = message
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(3);
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Outcome lists for the process-stop step, copied into the details dictionary by InstallAsync.
    /// </summary>
    private sealed record ActProcessStopResult(
        IReadOnlyCollection<string> Stopped,
        IReadOnlyCollection<string> NotRunning,
        IReadOnlyCollection<string> Failed);

    /// <summary>
    /// Outcome lists for the cache-deletion step; a non-empty Failed list aborts the install.
    /// </summary>
    private sealed record DependentDllCleanupResult(
        IReadOnlyCollection<string> Deleted,
        IReadOnlyCollection<string> Missing,
        IReadOnlyCollection<string> Failed);
}
