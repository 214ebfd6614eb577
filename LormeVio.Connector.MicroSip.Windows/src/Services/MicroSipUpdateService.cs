/*
 * Checks the portal's release feed for a newer MicroSIP and installs it. CheckForUpdateAsync reads
 * the installed program's file version and the feed, and keeps both in InstalledVersion and
 * LastVersionInfo for later readers. DownloadAndApplyAsync first refuses while maintenance is
 * flagged or a call is in progress. It then reruns the check and, only when an update is
 * available, downloads the package, verifies its SHA-256 if the feed gives one, stops MicroSIP,
 * unpacks over the install folder and restarts MicroSIP if it had been running. The runtime
 * maintenance flag is raised for that whole download-and-install span and cleared in its finally
 * block.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Routes;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// MicroSIP updates from the portal's release feed: the check compares the feed's version with the
/// installed program's; the update downloads the portable package and unpacks it over the
/// installation, never during a call or while MicroSIP is being maintained.
/// </summary>
public sealed class MicroSipUpdateService(
    IConnectorSettingsStore settingsStore,
    IHttpClientFactory httpClientFactory,
    IMicroSipProcessService processService,
    IConnectorRuntimeState runtimeState,
    ILogger<MicroSipUpdateService> logger) : IMicroSipUpdateService
{
    /// <summary>
    /// Web defaults give camelCase names matched case-insensitively, so the feed's JSON properties
    /// bind to MicroSipVersionInfo without attributes.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public MicroSipVersionInfo? LastVersionInfo { get; private set; }

    public string? InstalledVersion { get; private set; }

    public async Task<MicroSipUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // This is refreshed on every check. It stays null when the configured program file does
        // not exist (File.Exists is false for a null path), and a null installed version is passed
        // to the comparison and the result as is.
        InstalledVersion = File.Exists(settings.MicroSipExecutablePath) ? MicroSipInstallerService.TryReadFileVersion(settings.MicroSipExecutablePath) : null;
        try
        {
            using var response = await SendAsync(settings, PortalRoutes.LormeVioMicroSipLatestRelease, cancellationToken);
            // A non-2xx feed answer is a failed check, not an exception, and LastVersionInfo keeps
            // its earlier value.
            if (!response.IsSuccessStatusCode)
            {
                return MicroSipUpdateCheckResult.Fail($"MicroSIP-Update-Prüfung: Portal antwortete mit HTTP {(int)response.StatusCode}.");
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = document.RootElement;
            // The feed is accepted both wrapped in the portal envelope ({ data: ... }) and bare.
            // Only an object root that has a data property is unwrapped.
            var info = (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) ? data : root)
                .Deserialize<MicroSipVersionInfo>(SerializerOptions);
            if (string.IsNullOrWhiteSpace(info?.LatestVersion))
            {
                return MicroSipUpdateCheckResult.Fail("Das Portal nennt keine MicroSIP-Version.");
            }

            // LastVersionInfo is set before the comparison, so it holds the latest feed even when
            // the result is UpToDate.
            LastVersionInfo = info;
            return VersionComparison.IsNewerVersion(info.LatestVersion, InstalledVersion)
                ? MicroSipUpdateCheckResult.Available(InstalledVersion, info)
                : MicroSipUpdateCheckResult.UpToDate(InstalledVersion);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or UriFormatException
                                          && !cancellationToken.IsCancellationRequested)
        {
            // This is reached for transport errors, HTTP timeouts, malformed JSON or a bad URL.
            // The filter lets a cancellation by the caller's own token propagate instead of
            // turning it into a failed check.
            logger.LogWarning(exception, "MicroSIP-Update-Prüfung fehlgeschlagen.");
            return MicroSipUpdateCheckResult.Fail($"MicroSIP-Update-Prüfung fehlgeschlagen: {exception.Message}");
        }
    }

    public async Task<ConnectorActionResult> DownloadAndApplyAsync(CancellationToken cancellationToken)
    {
        if (runtimeState.IsMicroSipMaintenance)
        {
            return ConnectorActionResult.Fail("MicroSIP wird gerade gewartet — das Update wird übersprungen.");
        }

        // IsCallInProgressAsync counts both the hooks' active-call flag and an unended call in
        // MicroSIP's call list, so a ringing or open call blocks the update.
        if (await processService.IsCallInProgressAsync(cancellationToken))
        {
            return ConnectorActionResult.Fail("Während eines Gesprächs wird MicroSIP nicht aktualisiert.");
        }

        // The check runs again here so the decision rests on a fresh feed. An up-to-date result
        // comes back as Ok with its message, and a failed check comes back as Fail.
        var check = await CheckForUpdateAsync(cancellationToken);
        if (!check.Success || !check.UpdateAvailable)
        {
            return check.Success ? ConnectorActionResult.Ok(check.Message) : ConnectorActionResult.Fail(check.Message);
        }

        var info = check.VersionInfo!;
        var settings = await settingsStore.GetAsync(cancellationToken);
        // The package is unpacked over the folder of the configured program when that file exists,
        // otherwise into the managed install directory.
        var installDirectory = File.Exists(settings.MicroSipExecutablePath)
            ? Path.GetDirectoryName(Path.GetFullPath(settings.MicroSipExecutablePath))!
            : MicroSipConfigurationService.ResolveManagedInstallDirectory();
        // A new GUID per run keeps the temporary name unique (MicroSIP-<version>-<32 hex
        // digits>.zip), so parallel or leftover downloads do not overwrite each other.
        var package = Path.Combine(Path.GetTempPath(), $"MicroSIP-{info.LatestVersion}-{Guid.NewGuid():N}.zip");
        // The flag is set before anything is downloaded. The finally block resets it and deletes
        // the package, also after the checksum return and after exceptions the catch filter lets
        // through.
        runtimeState.SetMicroSipMaintenance(true);
        try
        {
            using (var response = await SendAsync(settings, info.DownloadUrl, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                // Convert.ToHexString yields upper-case hex, so the feed's digest is compared
                // case-insensitively after trimming, and a blank digest skips the check. On a
                // mismatch nothing is written, stopped or unpacked.
                if (!string.IsNullOrWhiteSpace(info.DownloadSha256)
                    && !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), info.DownloadSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return ConnectorActionResult.Fail("Die Prüfsumme des MicroSIP-Pakets stimmt nicht — das Update wird nicht installiert.");
                }

                await File.WriteAllBytesAsync(package, bytes, cancellationToken);
            }

            // This is read before stopping, so MicroSIP is restarted only if it was running when
            // the update began. The results of the stop and the start are not inspected.
            var wasRunning = await processService.IsRunningAsync(cancellationToken);
            await processService.StopIfRunningAsync(cancellationToken);
            // Extraction comes after StopIfRunningAsync has sent /exit, waited and killed any
            // leftover process of the configured path.
            MicroSipInstallerService.ExtractZip(package, installDirectory);
            if (wasRunning)
            {
                await processService.StartAsync(cancellationToken);
            }

            logger.LogInformation("MicroSIP {Version} nach {Directory} installiert.", info.LatestVersion, installDirectory);
            return ConnectorActionResult.Ok($"MicroSIP {info.LatestVersion} wurde installiert.",
                new Dictionary<string, string> { ["installDirectory"] = installDirectory, ["version"] = info.LatestVersion });
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException
                                              or InvalidOperationException or InvalidDataException or UriFormatException)
        {
            logger.LogWarning(exception, "MicroSIP-Update {Version} fehlgeschlagen.", info.LatestVersion);
            return ConnectorActionResult.Fail($"MicroSIP-Update fehlgeschlagen: {exception.Message}");
        }
        finally
        {
            runtimeState.SetMicroSipMaintenance(false);
            // File.Delete does not throw for a file that was never written, as after a failed
            // download or a checksum mismatch.
            File.Delete(package);
        }
    }

    /// <summary>GET on the portal (a path or an absolute address), with the connector's key headers.</summary>
    private async Task<HttpResponseMessage> SendAsync(ConnectorSettings settings, string pathOrUrl, CancellationToken cancellationToken)
    {
        // The base gets exactly one trailing slash and the path loses its leading one, so a base
        // path segment is kept: a base ending in /portal plus /releases/latest resolves under
        // /portal/releases/latest. An absolute DownloadUrl replaces the base entirely, and a
        // malformed one throws UriFormatException, which both callers catch.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(settings.PortalBaseUrl.TrimEnd('/') + "/"), pathOrUrl.TrimStart('/')));
        if (!string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            // The key goes under ApiKeyHeaderName, or under PortalHeaders.ConnectorApiKey when
            // that setting is blank. Without a key, no header is sent.
            request.Headers.TryAddWithoutValidation(
                string.IsNullOrWhiteSpace(settings.ApiKeyHeaderName) ? PortalHeaders.ConnectorApiKey : settings.ApiKeyHeaderName, settings.ApiKey);
        }

        if (!string.IsNullOrWhiteSpace(settings.TenantIdentifier))
        {
            request.Headers.TryAddWithoutValidation(PortalHeaders.TenantId, settings.TenantIdentifier);
        }

        // The named client microsip-update comes from the factory, and the caller owns and
        // disposes the response.
        return await httpClientFactory.CreateClient("microsip-update").SendAsync(request, cancellationToken);
    }
}
