/*
 * Fetches the portal's version feed and turns it into a check result, which is kept in
 * LastCheckResult along with the time of the last success. GetOperationalState derives the bridge
 * state from that kept result alone. DownloadAndLaunchUpdateAsync runs a fresh check first,
 * streams the installer to disk while hashing it, and rejects it on a size or checksum mismatch.
 * Only after that does it hand over to cmd.exe and stop the host.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Contracts.Routes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// The bridge's own update. The check reads the portal's version feed
/// (<see cref="PortalRoutes.LormeVioConnectorVersion"/>, with the connector key) and compares it
/// with the running version; the last result is kept. The download goes to the "updates" folder in
/// the bridge data folder and is checked against the feed's size and SHA-256. On Windows the
/// installer is then started, the bridge is relaunched with "--update-restart" once it has finished,
/// and the program ends.
/// </summary>
public sealed class BridgeUpdateService(
    IHttpClientFactory httpClientFactory,
    IConnectorSettingsStore settingsStore,
    IHostApplicationLifetime lifetime,
    ILogger<BridgeUpdateService> logger) : IBridgeUpdateService
{
    private static readonly string CurrentVersion = typeof(BridgeUpdateService).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

    /// <summary>
    /// Before any check this placeholder result reports failure, so the operational state starts as
    /// Unknown.
    /// </summary>
    public BridgeUpdateCheckResult LastCheckResult { get; private set; } =
        new(false, false, "Noch keine Update-Prüfung.", CurrentVersion, null);

    public DateTimeOffset? LastSuccessfulCheckAt { get; private set; }

    public async Task<BridgeUpdateCheckResult> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        var result = await FetchVersionInfoAsync(cancellationToken);
        // Failed checks replace the last result too, but only successful ones move
        // LastSuccessfulCheckAt.
        LastCheckResult = result;
        if (result.Success)
        {
            LastSuccessfulCheckAt = DateTimeOffset.UtcNow;
        }

        return result;
    }

    public async Task<ConnectorActionResult> DownloadAndLaunchUpdateAsync(
        CancellationToken cancellationToken,
        IProgress<UpdateDownloadProgress>? progress = null)
    {
        // Checks again instead of reusing LastCheckResult, so the download always follows the
        // current feed.
        var check = await CheckForUpdateAsync(cancellationToken);
        if (!check.UpdateAvailable || check.VersionInfo is not { } info)
        {
            return ConnectorActionResult.Fail(check.Message);
        }

        if (!Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var downloadUri))
        {
            return ConnectorActionResult.Fail("Der Update-Feed nennt keine gültige Download-Adresse.");
        }

        var folder = Path.Combine(ConnectorStoragePaths.ResolveSharedDataRoot(), "updates");
        Directory.CreateDirectory(folder);
        var fileName = Path.GetFileName(downloadUri.LocalPath);
        // The name is the last segment of the URL path; a path ending in a slash yields an empty
        // name and the versioned setup name is used instead.
        var installerPath = Path.Combine(folder, string.IsNullOrWhiteSpace(fileName) ? $"LormeVioBridgeSetup-{info.LatestVersion}.exe" : fileName);
        try
        {
            using var client = httpClientFactory.CreateClient();
            // A longer timeout than usual, since the timeout covers the whole installer body.
            client.Timeout = TimeSpan.FromMinutes(10);
            // Reading only the headers first lets the body be streamed to disk instead of buffered
            // in memory.
            using var response = await client.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return ConnectorActionResult.Fail($"Download des Updates fehlgeschlagen: HTTP {(int)response.StatusCode}.");
            }

            // The feed's size takes precedence over Content-Length; total may be null, and
            // progress then carries no total.
            var total = info.DownloadSize ?? response.Content.Headers.ContentLength;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(installerPath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // The hash is built from the same bytes that are written, so it matches the
                    // file on disk.
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(new UpdateDownloadProgress(received, total));
                }
            }

            // Size is checked before the hash; the hash check is skipped when the feed gives no
            // SHA-256, and hex case is ignored.
            var refusal = info.DownloadSize is { } size && size != received
                ? $"Download des Updates unvollständig: {received} von {size} Bytes."
                : !string.IsNullOrWhiteSpace(info.DownloadSha256)
                  && !Convert.ToHexString(hash.GetHashAndReset()).Equals(info.DownloadSha256.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? "Die Prüfsumme (SHA-256) des Updates stimmt nicht."
                    : null;
            if (refusal is not null)
            {
                // A rejected file is removed so that it cannot be launched later.
                File.Delete(installerPath);
                return ConnectorActionResult.Fail(refusal);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
                                              or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(exception, "Download des Bridge-Updates {Version} fehlgeschlagen.", info.LatestVersion);
            File.Delete(installerPath);
            return ConnectorActionResult.Fail($"Download des Updates fehlgeschlagen: {exception.Message}");
        }

        var downloadedUpdate = new Dictionary<string, string> { ["installerPath"] = installerPath, ["version"] = info.LatestVersion };
        // Without Windows or a known executable path, the file stays on disk and the result still
        // carries its path and version.
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { Length: > 0 } bridgePath)
        {
            return ConnectorActionResult.Fail(
                $"Update {info.LatestVersion} wurde heruntergeladen; installieren lässt es sich nur unter Windows.", downloadedUpdate);
        }

        // cmd waits for the installer, then starts the new bridge; this process ends now so that
        // the installer can replace its files.
        Process.Start(new ProcessStartInfo("cmd.exe",
            $"/c start \"\" /wait \"{installerPath}\" & start \"\" \"{bridgePath}\" {AutoStartLaunch.UpdateRestartArgument}")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        })?.Dispose();
        logger.LogInformation("Bridge-Update {Version} wird installiert; die Bridge wird beendet.", info.LatestVersion);
        // Stopping the host after the handover is what lets the waiting installer replace the
        // bridge files.
        lifetime.StopApplication();
        return ConnectorActionResult.Ok($"Update {info.LatestVersion} wird installiert; die Bridge startet danach neu.", downloadedUpdate);
    }

    public BridgeOperationalState GetOperationalState()
    {
        var last = LastCheckResult;
        // Any failed check, including the initial placeholder, gives Unknown.
        if (!last.Success)
        {
            return BridgeOperationalState.Unknown;
        }

        // Revocation is checked first, so it wins even when a newer version is available.
        if (last.VersionInfo?.RevokeAdvisory is not null
            || string.Equals(last.VersionInfo?.CurrentVersionStatus, "revoked", StringComparison.OrdinalIgnoreCase))
        {
            return BridgeOperationalState.Revoked;
        }

        // Update available plus Mandatory gives UpdateRequired, update available alone gives
        // UpdateAvailable, otherwise Current.
        return !last.UpdateAvailable ? BridgeOperationalState.Current
            : last.VersionInfo?.Mandatory == true ? BridgeOperationalState.UpdateRequired
            : BridgeOperationalState.UpdateAvailable;
    }

    private async Task<BridgeUpdateCheckResult> FetchVersionInfoAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // Trailing slashes are trimmed before the route is appended; a null base gives an empty
        // prefix, and a string that is not an absolute URI fails before any request is sent.
        if (!Uri.TryCreate((settings.PortalBaseUrl ?? string.Empty).TrimEnd('/') + PortalRoutes.LormeVioConnectorVersion, UriKind.Absolute, out var feedUri))
        {
            return Failed("Update-Prüfung nicht möglich: Portal-Adresse (PortalBaseUrl) fehlt oder ist ungültig.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, feedUri);
        // Uses the configured header name, or the default connector header when none is set.
        request.Headers.TryAddWithoutValidation(
            string.IsNullOrWhiteSpace(settings.ApiKeyHeaderName) ? PortalHeaders.ConnectorApiKey : settings.ApiKeyHeaderName, settings.ApiKey);
        if (!string.IsNullOrWhiteSpace(settings.TenantIdentifier))
        {
            request.Headers.TryAddWithoutValidation(PortalHeaders.TenantId, settings.TenantIdentifier);
        }

        try
        {
            using var client = httpClientFactory.CreateClient();
            using var response = await client.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return Failed($"Update-Prüfung fehlgeschlagen: Portal antwortete mit HTTP {(int)response.StatusCode}.");
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            var root = document.RootElement;
            // Accepts both an object with a "data" property and a bare feed object, using web
            // (camelCase) JSON rules.
            var info = (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) ? data : root)
                .Deserialize<BridgeVersionInfo>(JsonSerializerOptions.Web);
            if (info is null || string.IsNullOrWhiteSpace(info.LatestVersion))
            {
                return Failed("Update-Prüfung fehlgeschlagen: Der Update-Feed nennt keine Version.");
            }

            // Both outcomes keep the feed data, which GetOperationalState reads for revocation and
            // mandatory flags.
            return VersionComparison.IsNewerVersion(info.LatestVersion, CurrentVersion)
                ? new(true, true,
                    $"Neue Bridge-Version {info.LatestVersion} verfügbar (installiert: {CurrentVersion}){(info.Mandatory ? ", Pflicht-Update" : string.Empty)}.",
                    CurrentVersion, info)
                : new(true, false, $"Die Bridge ist aktuell ({CurrentVersion}).", CurrentVersion, info);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
                                              or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            logger.LogDebug(exception, "Update-Feed nicht lesbar.");
            return Failed($"Update-Prüfung fehlgeschlagen: {exception.Message}");
        }
    }

    private static BridgeUpdateCheckResult Failed(string message) => new(false, false, message, CurrentVersion, null);
}
