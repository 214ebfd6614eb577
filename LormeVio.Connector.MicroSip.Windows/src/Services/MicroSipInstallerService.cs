/*
 * Installs a portable MicroSIP and keeps the executable path stored in the connector settings up
 * to date. InstallPortableAsync reads the settings, picks a writable target directory, stops any
 * running instance, and takes a ZIP either from the third-party/microsip folder beside the
 * application or from the microsip.org downloads page. It then extracts the ZIP, locates
 * microsip.exe, seeds a microsip.ini and saves the found path back to the settings.
 * EnsureInstalledAsync runs that install only when the stored executable is missing, and
 * afterwards asks the configuration service to apply the current settings. A web download is
 * written into the same bundle folder, so later runs pick it up as the bundled package.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class MicroSipInstallerService : IMicroSipInstallerService
{
    private const string DefaultDownloadsPageUrl = "https://www.microsip.org/downloads";

    /// <summary>
    /// Matches a path such as "/download/MicroSIP-3.21.3.zip?..." in the page HTML and captures the
    /// file name and a three-part version. The query part runs up to the next double quote, so the
    /// match ends where an href attribute value ends. Only the first match in the page is used.
    /// </summary>
    private static readonly Regex DownloadLinkPattern = new(
        "/download/(?<FileName>MicroSIP-(?<Version>\\d+\\.\\d+\\.\\d+)\\.zip)\\?[^\"]*",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private readonly IConnectorSettingsStore _settingsStore;
    private readonly IMicroSipProcessService _processService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMicroSipConfigurationService _configurationService;
    private readonly ILogger<MicroSipInstallerService> _logger;

    public MicroSipInstallerService(
        IConnectorSettingsStore settingsStore,
        IMicroSipProcessService processService,
        IHttpClientFactory httpClientFactory,
        IMicroSipConfigurationService configurationService,
        ILogger<MicroSipInstallerService> logger)
    {
        _settingsStore = settingsStore;
        _processService = processService;
        _httpClientFactory = httpClientFactory;
        _configurationService = configurationService;
        _logger = logger;
    }

    public async Task<ConnectorActionResult> InstallPortableAsync(CancellationToken cancellationToken)
    {
        // This snapshot is used both for the path comparison and as the base record for the later
        // save, so all other fields are written back exactly as they were read here.
        ConnectorSettings settings = await _settingsStore.GetAsync(cancellationToken);

        string installDirectory = ResolveInstallDirectory(settings);

        string packagePath;
        string source;

        // Eine laufende MicroSIP-Instanz vor dem Re-Install beenden; ein Fehlschlag
        // wird nur protokolliert.
        try
        {
            await _processService.StopIfRunningAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MicroSIP-Stopp vor Re-Install fehlgeschlagen — fahre fort.");
        }

        // Bevorzugt: das mit dem Build ausgelieferte MicroSIP-Paket unter
        // `third-party/microsip`; fehlt es, wird die aktuelle Stable-Version geladen.
        try
        {
            // A bundled ZIP takes precedence even if the web offers a newer version, and any ZIP
            // in that folder is accepted.
            string? bundle = TryFindBundledPackage();
            if (bundle is not null)
            {
                packagePath = bundle;
                source = "bundle";
            }
            else
            {
                _logger.LogInformation("Kein gebündeltes MicroSIP-ZIP gefunden — lade aktuelle Stable-Version aus dem Web nach.");
                packagePath = await DownloadStableAsync(cancellationToken);
                source = "web";
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MicroSIP-Paket konnte nicht beschafft werden.");
            return ConnectorActionResult.Fail("MicroSIP-Paket konnte nicht beschafft werden: " + ex.Message);
        }

        try
        {
            // Extraction overwrites files with the same name but keeps other files already in the
            // directory, so installing over an older copy leaves its extra files in place.
            ExtractZip(packagePath, installDirectory);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "MicroSIP-Entpacken nach {Path} fehlgeschlagen.", installDirectory);
            return ConnectorActionResult.Fail("Entpacken nach " + installDirectory + " fehlgeschlagen: " + ex.Message);
        }

        // The search covers the whole install directory, so an executable left by an earlier
        // install is found even if the new ZIP held none.
        string? executable = ResolveExtractedExecutable(installDirectory);
        if (executable is null)
        {
            return ConnectorActionResult.Fail("MicroSIP wurde entpackt, aber microsip.exe wurde unter " + installDirectory + " nicht gefunden.");
        }

        // Auto-Update standardmaessig AUS (`updatesInterval=never` in `microsip.ini`
        // neben der EXE). Nur anlegen, falls noch keine `microsip.ini` da ist — eine
        // vorhandene Konfiguration wird bei einem Re-Install NICHT ueberschrieben.
        try
        {
            // The ini goes next to the found executable, which can be in a subfolder of
            // installDirectory when the ZIP has a top-level folder.
            string portableIni = Path.Combine(Path.GetDirectoryName(executable)!, "microsip.ini");
            if (!File.Exists(portableIni))
            {
                File.WriteAllText(portableIni, "[Settings]\r\nupdatesInterval=never");
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "microsip.ini-Seed (updatesInterval=never) konnte nicht geschrieben werden.");
        }

        // The comparison ignores case, so a path that differs only in casing is not saved again. A
        // failed save is only logged, and the install still reports success.
        if (!string.Equals(settings.MicroSipExecutablePath, executable, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await _settingsStore.SaveAsync(settings with { MicroSipExecutablePath = executable }, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MicroSipExecutablePath konnte nicht in den Settings persistiert werden.");
            }
        }

        // When no version can be read, the result values say "unknown" and the message simply
        // leaves the version out.
        string? version = TryReadFileVersion(executable);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["source"] = source,
            ["installDirectory"] = installDirectory,
            ["executable"] = executable,
            ["version"] = version ?? "unknown"
        };

        return ConnectorActionResult.Ok(
            $"MicroSIP {(version ?? string.Empty)} wurde installiert nach {installDirectory}.".TrimEnd(),
            values);
    }

    public async Task<ConnectorActionResult> EnsureInstalledAsync(CancellationToken cancellationToken)
    {
        // Idempotent: ist die konfigurierte MicroSIP-EXE noch vorhanden, wird nichts
        // getan. Andernfalls wird die per-User-Instanz aus dem Setup-Paket eingerichtet.
        ConnectorSettings settings = await _settingsStore.GetAsync(cancellationToken);
        // If the path is missing, blank, or points to a file that no longer exists, the code falls
        // through to a full install.
        string? executablePath = settings.MicroSipExecutablePath?.Trim();
        if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
        {
            return ConnectorActionResult.Ok("MicroSIP vorhanden.");
        }

        _logger.LogInformation(
            "MicroSIP-EXE fehlt ({Path}) — richte die per-User-Instanz automatisch aus dem Setup-Paket ein.",
            string.IsNullOrWhiteSpace(executablePath) ? "(kein Pfad konfiguriert)" : executablePath);

        ConnectorActionResult installResult = await InstallPortableAsync(cancellationToken);
        // An install failure is passed back unchanged, and configuration is not attempted.
        if (!installResult.Success)
        {
            return installResult;
        }

        // Nach der Installation die aktuellen Settings auf die MicroSIP-Konfiguration
        // anwenden; ein Fehlschlag wird nur protokolliert.
        try
        {
            ConnectorActionResult configResult = await _configurationService.ApplyCurrentSettingsAsync(cancellationToken);
            if (!configResult.Success)
            {
                _logger.LogInformation("MicroSIP-Konfiguration nach Selbstinstallation noch unvollständig: {Message}", configResult.Message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "MicroSIP-Konfiguration nach Selbstinstallation fehlgeschlagen.");
        }

        // The install result is returned even when configuration failed or was incomplete, so the
        // caller sees success once the binary is in place.
        return installResult;
    }

    private static string ResolveInstallDirectory(ConnectorSettings settings)
    {
        // Steht bereits ein Pfad in den Settings und ist dessen Verzeichnis
        // beschreibbar, wird es weiterverwendet; sonst das verwaltete
        // Installationsverzeichnis.
        string? existing = settings.MicroSipExecutablePath?.Trim();
        if (!string.IsNullOrWhiteSpace(existing))
        {
            string? parent = Path.GetDirectoryName(existing);
            // IsDirectoryWritable also creates the directory. For a stored path
            // C:\Tools\MicroSIP\microsip.exe, the folder C:\Tools\MicroSIP is created if needed
            // and reused if a probe file can be written there.
            if (!string.IsNullOrWhiteSpace(parent) && IsDirectoryWritable(parent))
            {
                return parent;
            }
        }

        return MicroSipConfigurationService.ResolveManagedInstallDirectory();
    }

    private static bool IsDirectoryWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // The GUID in "N" format (32 hex digits, no hyphens) keeps the probe from clashing
            // with an existing file. Any exception while creating, writing or deleting it yields
            // false.
            string probe = Path.Combine(directory, $".lormevio-write-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? TryFindBundledPackage()
    {
        // This is the same folder DownloadStableAsync writes to. "Newest" means the latest
        // last-write time, not the highest version in the name, and an empty folder yields null.
        string bundleDirectory = Path.Combine(AppContext.BaseDirectory, "third-party", "microsip");
        if (!Directory.Exists(bundleDirectory))
        {
            return null;
        }

        // Die neueste ZIP aus dem Bundle-Verzeichnis nehmen.
        return Directory.EnumerateFiles(bundleDirectory, "*.zip", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    private async Task<string> DownloadStableAsync(CancellationToken cancellationToken)
    {
        using HttpClient client = _httpClientFactory.CreateClient("microsip-download");
        // The timeout applies separately to the page request and to the package request.
        client.Timeout = TimeSpan.FromMinutes(2);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("LormeVio-Bridge/1.0");

        string html = await client.GetStringAsync(DefaultDownloadsPageUrl, cancellationToken);
        Match match = DownloadLinkPattern.Match(html);
        if (!match.Success)
        {
            throw new InvalidOperationException("Auf microsip.org wurde kein passender Download-Link gefunden.");
        }

        string fileName = match.Groups["FileName"].Value;
        // match.Value begins with "/download/" and includes the query string, so the URL is the
        // site root plus the exact matched path.
        string downloadUrl = "https://www.microsip.org" + match.Value;
        string bundleDirectory = Path.Combine(AppContext.BaseDirectory, "third-party", "microsip");
        Directory.CreateDirectory(bundleDirectory);
        string targetPath = Path.Combine(bundleDirectory, fileName);

        // The whole package is held in memory before it is written, and an existing file with the
        // same name in the bundle folder is overwritten.
        byte[] bytes = await client.GetByteArrayAsync(downloadUrl, cancellationToken);
        await File.WriteAllBytesAsync(targetPath, bytes, cancellationToken);

        _logger.LogInformation("MicroSIP-Paket heruntergeladen: {File} ({Size} KB).", targetPath, bytes.Length / 1024);
        return targetPath;
    }

    internal static void ExtractZip(string zipPath, string targetDirectory)
    {
        // An existing directory is filled entry by entry so that every target path can be checked.
        // A new directory is created and extracted in a single call.
        if (Directory.Exists(targetDirectory))
        {
            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            // The trailing separator makes the prefix test exact: with target C:\App\MicroSIP the
            // root is "C:\App\MicroSIP\", so a resolved path in C:\App\MicroSIP2 does not pass.
            string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory)) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // An entry with an empty Name is a directory entry. Its folders are created on
                // demand when the files inside it are extracted.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    continue;
                }

                string full = Path.GetFullPath(Path.Combine(targetDirectory, entry.FullName));
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    // Entries extracted before the rejected one stay on disk, and the caller
                    // reports the exception message as an extraction failure.
                    throw new InvalidOperationException("ZIP-Eintrag versucht, ausserhalb des Zielordners zu schreiben.");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                entry.ExtractToFile(full, overwrite: true);
            }
        }
        else
        {
            Directory.CreateDirectory(targetDirectory);
            ZipFile.ExtractToDirectory(zipPath, targetDirectory, overwriteFiles: true);
        }
    }

    internal static string? ResolveExtractedExecutable(string targetDirectory)
    {
        string direct = Path.Combine(targetDirectory, "microsip.exe");
        // The top level is checked first, so a root-level microsip.exe wins over any copy found
        // deeper in the tree.
        if (File.Exists(direct))
        {
            return direct;
        }

        // Fallback: rekursiv in Unterordnern nach microsip.exe suchen.
        return Directory.EnumerateFiles(targetDirectory, "microsip.exe", SearchOption.AllDirectories)
            .FirstOrDefault();
    }

    internal static string? TryReadFileVersion(string executable)
    {
        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
            // A blank FileVersion and any read error both give null.
            return string.IsNullOrWhiteSpace(info.FileVersion) ? null : info.FileVersion;
        }
        catch
        {
            return null;
        }
    }

}
