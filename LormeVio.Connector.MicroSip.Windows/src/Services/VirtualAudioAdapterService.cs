/*
 * Reports whether the bundled virtual audio driver can be built, installed and used, and carries
 * out those steps. GetStatusAsync probes files under the component folder, the WDK, elevation, a
 * PowerShell CIM query for the installed device, the driver's control device and the audio
 * endpoint catalog, then collects build, install and runtime blockers into one snapshot.
 * BuildPackageAsync and InstallAsync call GetStatusAsync first and refuse while their blocker list
 * is non-empty; UninstallAsync repeats only its own checks. All three run a PowerShell script
 * through RunScriptAsync, elevated through a UAC prompt when the process lacks admin rights.
 * SyncLevelControlSettingsAsync writes level settings as JSON to the control device.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Virtueller Audio-Adapter (LormeVioWaveMapper). Der Treiber ist eine eigene Komponente unter
/// "third-party\virtual-audio-adapter" (Treiberprojekt, Paket, Build-/Installations-Skripte); dieser
/// Dienst meldet ihren Zustand mit den Hindernissen, baut und installiert das Paket über ihre Skripte
/// und übergibt die Pegelsteuerung an das Steuergerät des Treibers. Alles davon nur unter Windows.
/// </summary>
public sealed class VirtualAudioAdapterService(
    IAudioDeviceCatalogService audioDeviceCatalog,
    ILogger<VirtualAudioAdapterService> logger) : IVirtualAudioAdapterService
{
    private const string UnavailableMessage = "Der virtuelle Audio-Adapter ist nur unter Windows verfügbar.";
    private const string DriverName = LormeVioWaveMapperDeviceNames.Prefix;
    /// <summary>
    /// The \\.\ prefix opens a name in the Win32 device namespace, so a FileStream on this path
    /// talks to the driver's control device rather than to a file on disk.
    /// </summary>
    private const string ControlDevicePath = @"\\.\" + DriverName + "Control";

    /// <summary>
    /// Anchored at the application's base directory rather than the working directory, so the
    /// scripts and package are found wherever the process was started from.
    /// </summary>
    private static readonly string ComponentRoot =
        Path.Combine(AppContext.BaseDirectory, "third-party", ComponentSlugs.VirtualAudioAdapter);
    private static readonly string DriverProjectPath = Path.Combine(ComponentRoot, "driver", DriverName + ".vcxproj");
    private static readonly string ScaffoldPath = Path.Combine(ComponentRoot, "driver", DriverName + ".inx");
    private static readonly string PackageDirectory = Path.Combine(ComponentRoot, "package");
    private static readonly string BuildScriptPath = Path.Combine(ComponentRoot, "scripts", "build-driver.ps1");
    private static readonly string InstallScriptPath = Path.Combine(ComponentRoot, "scripts", "install-driver.ps1");
    private static readonly string UninstallScriptPath = Path.Combine(ComponentRoot, "scripts", "uninstall-driver.ps1");

    /// <summary>
    /// Each call spawns a PowerShell query and opens the control device, so callers should not poll
    /// it tightly.
    /// </summary>
    public async Task<VirtualAudioAdapterStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken)
    {
        // The file checks below run on every platform, while the WDK and elevation probes
        // short-circuit to false off Windows.
        var windows = OperatingSystem.IsWindows();
        var projectAvailable = File.Exists(DriverProjectPath);
        var scaffoldAvailable = File.Exists(ScaffoldPath);
        var binaryAvailable = File.Exists(Path.Combine(PackageDirectory, DriverName + ".sys"));
        var catalogAvailable = File.Exists(Path.Combine(PackageDirectory, DriverName + ".cat"));
        var buildScriptAvailable = File.Exists(BuildScriptPath);
        var installScriptAvailable = File.Exists(InstallScriptPath);
        var uninstallScriptAvailable = File.Exists(UninstallScriptPath);
        var wdkDetected = windows && DetectWdk();
        var elevated = windows && IsProcessElevated();

        var buildBlockers = new List<string>();
        var installBlockers = new List<string>();
        var runtimeBlockers = new List<string>();
        // Off Windows each list starts with the platform message; the file-based blockers are
        // still added after it.
        if (!windows)
        {
            buildBlockers.Add(UnavailableMessage);
            installBlockers.Add(UnavailableMessage);
            runtimeBlockers.Add(UnavailableMessage);
        }

        AddIf(buildBlockers, !projectAvailable, $"Treiberprojekt fehlt: {DriverProjectPath}");
        AddIf(buildBlockers, !scaffoldAvailable, $"Treiber-Vorlage (INX) fehlt: {ScaffoldPath}");
        AddIf(buildBlockers, !buildScriptAvailable, $"Build-Skript fehlt: {BuildScriptPath}");
        // Gated on Windows so that, off Windows, a missing WDK is not reported on top of the
        // platform message.
        AddIf(buildBlockers, windows && !wdkDetected, "Windows Driver Kit (WDK) wurde nicht gefunden.");
        AddIf(installBlockers, !binaryAvailable, "Treiberdatei (.sys) fehlt — zuerst das Treiberpaket bauen.");
        AddIf(installBlockers, !catalogAvailable, "Katalogdatei (.cat) fehlt — zuerst das Treiberpaket bauen.");
        AddIf(installBlockers, !installScriptAvailable, $"Installations-Skript fehlt: {InstallScriptPath}");
        // An interactive session can still get a UAC prompt through runas, so only a non-elevated
        // process without a session is blocked.
        AddIf(installBlockers, windows && !elevated && !Environment.UserInteractive,
            "Administratorrechte fehlen und ohne interaktive Sitzung ist keine Rückfrage möglich.");

        // Null means either that no matching device was found or that the query failed; both are
        // treated as not installed.
        var installed = windows ? await QueryInstalledDriverAsync(cancellationToken) : null;
        var problemCode = installed?.ProblemCode;
        // Healthy means installed with no problem code or code 0; for example, a reported code 22
        // makes it unhealthy and is described as disabled.
        var healthy = installed is not null && problemCode is null or 0;
        // The control device is only probed once a driver is installed.
        var controlReachable = windows && installed is not null && IsControlDeviceReachable();
        var endpoints = windows ? audioDeviceCatalog.GetDevices() : [];
        // The first endpoint of each direction whose display name matches the adapter's name rule
        // is used.
        var render = endpoints.FirstOrDefault(d => d.Direction == "render" && LormeVioWaveMapperDeviceNames.Matches(d.DisplayName));
        var capture = endpoints.FirstOrDefault(d => d.Direction == "capture" && LormeVioWaveMapperDeviceNames.Matches(d.DisplayName));
        // Runtime checks are Windows only; off Windows the runtime list holds just the platform
        // message.
        if (windows)
        {
            AddIf(runtimeBlockers, installed is null, "Der Treiber ist nicht installiert.");
            AddIf(runtimeBlockers, installed is not null && !healthy, DescribeProblem(problemCode));
            AddIf(runtimeBlockers, installed is not null && !controlReachable, "Das Steuergerät des Treibers ist nicht erreichbar.");
            AddIf(runtimeBlockers, render is null, $"Wiedergabegerät \"{LormeVioWaveMapperDeviceNames.Speaker}\" wurde nicht gefunden.");
            AddIf(runtimeBlockers, capture is null, $"Aufnahmegerät \"{LormeVioWaveMapperDeviceNames.Microphone}\" wurde nicht gefunden.");
        }

        // Readiness for build and install comes from empty blocker lists, and the problem
        // description stays empty unless an installed device is unhealthy.
        return new VirtualAudioAdapterStatusSnapshot(
            ComponentRoot,
            DriverProjectPath,
            PackageDirectory,
            BuildScriptPath,
            InstallScriptPath,
            UninstallScriptPath,
            projectAvailable,
            scaffoldAvailable,
            binaryAvailable,
            catalogAvailable,
            buildScriptAvailable,
            installScriptAvailable,
            uninstallScriptAvailable,
            wdkDetected,
            elevated,
            BuildReady: buildBlockers.Count == 0,
            InstallReady: installBlockers.Count == 0,
            buildBlockers,
            installBlockers,
            Installed: installed is not null,
            installed?.DeviceName ?? string.Empty,
            installed?.InfName ?? string.Empty,
            installed?.DriverVersion ?? string.Empty,
            installed?.DeviceId ?? string.Empty,
            installed?.Signer ?? string.Empty,
            healthy,
            problemCode,
            installed is null || healthy ? string.Empty : DescribeProblem(problemCode),
            controlReachable,
            render is not null,
            capture is not null,
            runtimeBlockers,
            render?.DisplayName ?? string.Empty,
            capture?.DisplayName ?? string.Empty);
    }

    /// <summary>
    /// Writes the four level-control values as JSON to the driver's control device. Off Windows, or
    /// while the device is not reachable, nothing is written: the next start tries again.
    /// </summary>
    public async Task SyncLevelControlSettingsAsync(ConnectorSettings settings, CancellationToken cancellationToken)
    {
        // Off Windows nothing is written and only a debug entry is logged.
        if (!OperatingSystem.IsWindows())
        {
            logger.LogDebug("Pegelsteuerung nicht übernommen: {Reason}", UnavailableMessage);
            return;
        }

        // The anonymous type's property names become the JSON keys the driver reads: enabled,
        // targetPercent, maxGainPercent and limiterPercent.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            enabled = settings.EnableActiveLevelControl,
            targetPercent = settings.ActiveLevelControlTargetPercent,
            maxGainPercent = settings.ActiveLevelControlMaxGainPercent,
            limiterPercent = settings.ActiveLevelControlLimiterPercent
        });
        // Only IO and access errors are swallowed as unreachable; other exceptions, including
        // cancellation, reach the caller.
        try
        {
            // FileMode.Open never creates anything at this path, so a missing device fails to open
            // instead.
            await using var device = new FileStream(ControlDevicePath, FileMode.Open, FileAccess.Write);
            await device.WriteAsync(payload, cancellationToken);
            logger.LogInformation("Pegelsteuerung an den virtuellen Audio-Adapter übergeben.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogDebug(exception, "Steuergerät des virtuellen Audio-Adapters nicht erreichbar; Pegelsteuerung nicht übernommen.");
        }
    }

    public async Task<ConnectorActionResult> BuildPackageAsync(CancellationToken cancellationToken)
    {
        // Recomputes the full status, including the PowerShell query, so the check reflects the
        // current state.
        var status = await GetStatusAsync(cancellationToken);
        if (!status.BuildReady)
        {
            // All blockers are joined with spaces into one failure message.
            return ConnectorActionResult.Fail("Treiberpaket kann nicht gebaut werden: " + string.Join(" ", status.BuildBlockers));
        }

        // The build runs without elevation because its readiness does not depend on admin rights.
        return await RunScriptAsync(
            BuildScriptPath,
            $"-ProjectPath \"{DriverProjectPath}\" -OutputDirectory \"{PackageDirectory}\"",
            elevate: false,
            "Treiberpaket wurde gebaut.",
            cancellationToken);
    }

    public async Task<ConnectorActionResult> InstallAsync(VirtualAudioAdapterInstallRequest request, CancellationToken cancellationToken)
    {
        // The install blockers already cover the platform, the package files, the script and the
        // elevation rule.
        var status = await GetStatusAsync(cancellationToken);
        if (!status.InstallReady)
        {
            return ConnectorActionResult.Fail("Virtueller Audio-Adapter kann nicht installiert werden: " + string.Join(" ", status.InstallBlockers));
        }

        // The INF is taken from the package directory that the build script writes to.
        var arguments = $"-InfPath \"{Path.Combine(PackageDirectory, DriverName + ".inf")}\"";
        // Elevation is requested only when the process is not already elevated; test signing adds
        // a switch and a restart hint to the success message.
        return await RunScriptAsync(
            InstallScriptPath,
            request.EnableTestSigning ? arguments + " -EnableTestSigning" : arguments,
            elevate: !status.ProcessElevated,
            request.EnableTestSigning
                ? "Virtueller Audio-Adapter wurde installiert. Testsignatur aktiviert — bitte Windows neu starten."
                : "Virtueller Audio-Adapter wurde installiert.",
            cancellationToken);
    }

    /// <summary>
    /// Checks only the platform, its own script and elevation, without building a full status.
    /// </summary>
    public async Task<ConnectorActionResult> UninstallAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return ConnectorActionResult.Fail(UnavailableMessage);
        }

        if (!File.Exists(UninstallScriptPath))
        {
            return ConnectorActionResult.Fail($"Deinstallations-Skript fehlt: {UninstallScriptPath}");
        }

        var elevated = IsProcessElevated();
        // The same rule as the install blocker: without admin rights, a prompt needs an
        // interactive session.
        if (!elevated && !Environment.UserInteractive)
        {
            return ConnectorActionResult.Fail("Administratorrechte fehlen und ohne interaktive Sitzung ist keine Rückfrage möglich.");
        }

        return await RunScriptAsync(
            UninstallScriptPath,
            $"-DriverName \"{DriverName}\"",
            elevate: !elevated,
            "Virtueller Audio-Adapter wurde deinstalliert.",
            cancellationToken);
    }

    /// <summary>
    /// Turns a script run into an action result; the exit code and script path go into the metadata
    /// of both success and failure.
    /// </summary>
    private async Task<ConnectorActionResult> RunScriptAsync(
        string scriptPath,
        string arguments,
        bool elevate,
        string successMessage,
        CancellationToken cancellationToken)
    {
        try
        {
            // Elevated runs return empty output, so their failures report only the exit code.
            var (exitCode, output) = await RunPowerShellAsync($"-File \"{scriptPath}\" {arguments}", elevate, cancellationToken);
            var metadata = new Dictionary<string, string> { ["exitCode"] = exitCode.ToString(), ["script"] = scriptPath };
            if (exitCode == 0)
            {
                return ConnectorActionResult.Ok(successMessage, metadata);
            }

            logger.LogWarning("Skript {Script} endete mit Code {ExitCode}: {Output}", scriptPath, exitCode, output);
            // For example, 1200 characters of output add only its last 500 characters to the
            // failure message.
            return ConnectorActionResult.Fail(
                $"{Path.GetFileName(scriptPath)} endete mit Code {exitCode}." + (output.Length > 0 ? " " + Tail(output) : string.Empty),
                metadata);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A declined elevation prompt surfaces here as a Win32Exception.
            logger.LogWarning(exception, "Skript {Script} konnte nicht ausgeführt werden.", scriptPath);
            // Cancellation is excluded from this catch and reaches the caller; any other start or
            // run error becomes a failure result.
            return ConnectorActionResult.Fail($"{Path.GetFileName(scriptPath)} konnte nicht ausgeführt werden: {exception.Message}");
        }
    }

    /// <summary>
    /// Elevated runs go through the shell ("runas", a UAC prompt), which cannot capture output.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunPowerShellAsync(
        string arguments,
        bool elevate,
        CancellationToken cancellationToken)
    {
        // -NoProfile keeps user profile scripts out of the run, and -ExecutionPolicy Bypass lets
        // the bundled scripts run for this process only.
        var startInfo = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass " + arguments)
        {
            UseShellExecute = elevate,
            CreateNoWindow = true,
            RedirectStandardOutput = !elevate,
            RedirectStandardError = !elevate
        };
        // The runas verb works only with shell execution, and shell execution cannot redirect
        // streams, which is why both settings depend on elevate.
        if (elevate)
        {
            startInfo.Verb = "runas";
        }

        // Process.Start can return null without starting a process; that case is turned into an
        // exception.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("PowerShell konnte nicht gestartet werden.");
        // Both streams are read concurrently before the wait, so a full pipe buffer cannot block
        // the child while this method waits for it to exit.
        var output = elevate ? Task.FromResult(string.Empty) : process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = elevate ? Task.FromResult(string.Empty) : process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        // Standard output comes before standard error, and the combined text is trimmed.
        return (process.ExitCode, ((await output) + (await error)).Trim());
    }

    /// <summary>
    /// Reads the signed-driver and device entries of the adapter through CIM; null when no device
    /// of the adapter is present or the query fails.
    /// </summary>
    private async Task<InstalledDriver?> QueryInstalledDriverAsync(CancellationToken cancellationToken)
    {
        // Matches the first signed driver whose DeviceName starts with the driver name, then takes
        // the configuration error code of the PnP entity with the same device id. JSON is printed
        // only when a driver was found, so no match leaves the output empty.
        const string Script =
            "$d = Get-CimInstance Win32_PnPSignedDriver | Where-Object { $_.DeviceName -like '" + DriverName + "*' } | Select-Object -First 1; " +
            "if ($d) { $e = Get-CimInstance Win32_PnPEntity | Where-Object { $_.PNPDeviceID -eq $d.DeviceID } | Select-Object -First 1; " +
            "[pscustomobject]@{ DeviceName = $d.DeviceName; InfName = $d.InfName; DriverVersion = $d.DriverVersion; " +
            "DeviceId = $d.DeviceID; Signer = $d.Signer; ProblemCode = $e.ConfigManagerErrorCode } | ConvertTo-Json -Compress }";
        try
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which is Encoding.Unicode; this
            // avoids having to quote the script's own quotes and $ signs on the command line.
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(Script));
            var (exitCode, output) = await RunPowerShellAsync("-EncodedCommand " + encoded, elevate: false, cancellationToken);
            // Output that does not start with '{' means no match; malformed JSON throws and is
            // caught below as null.
            return exitCode == 0 && output.StartsWith('{')
                ? JsonSerializer.Deserialize<InstalledDriver>(output)
                : null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogDebug(exception, "Treiberstatus des virtuellen Audio-Adapters konnte nicht gelesen werden.");
            return null;
        }
    }

    /// <summary>
    /// Reachable means the device can be opened for writing; the handle is closed again at once.
    /// </summary>
    private static bool IsControlDeviceReachable()
    {
        try
        {
            using var device = new FileStream(ControlDevicePath, FileMode.Open, FileAccess.Write);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The WDK counts as present when Inf2Cat.exe exists anywhere under the Windows Kits 10 bin
    /// folder, whose tree is searched recursively.
    /// </summary>
    private static bool DetectWdk()
    {
        var kitsBin = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits", "10", "bin");
        return Directory.Exists(kitsBin)
               && Directory.EnumerateFiles(kitsBin, "Inf2Cat.exe", SearchOption.AllDirectories).Any();
    }

    private static bool IsProcessElevated()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // Under UAC, a non-elevated administrator token is not in the Administrator role, so this
        // reports actual elevation.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Called only for installed, unhealthy devices, so the code is non-null and non-zero there;
    /// for example, code 43 falls through to the generic text "(Code 43)".
    /// </summary>
    private static string DescribeProblem(uint? code) => code switch
    {
        10 => "Das Gerät kann nicht gestartet werden (Code 10).",
        22 => "Das Gerät ist deaktiviert (Code 22).",
        28 => "Für das Gerät ist kein Treiber installiert (Code 28).",
        52 => "Die Treibersignatur kann nicht überprüft werden (Code 52) — Testsignatur aktivieren oder ein signiertes Paket installieren.",
        _ => $"Das Gerät meldet einen Fehler (Code {code})."
    };

    private static void AddIf(List<string> blockers, bool condition, string message)
    {
        if (condition)
        {
            blockers.Add(message);
        }
    }

    /// <summary>
    /// For example, 1200 characters keep indexes 700 to 1199.
    /// </summary>
    private static string Tail(string output) => output.Length <= 500 ? output : output[^500..];

    /// <summary>
    /// The property names must match the keys that the query script writes, since the JSON is
    /// deserialized with default, case-sensitive options.
    /// </summary>
    private sealed record InstalledDriver(
        string? DeviceName,
        string? InfName,
        string? DriverVersion,
        string? DeviceId,
        string? Signer,
        uint? ProblemCode);
}
