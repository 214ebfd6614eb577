/*
 * Keeps a file-backed cache of tenant AI settings fetched through the portal event publisher,
 * serving the cached copy while it is fresh and falling back to it when a fetch fails. Both public
 * entry points funnel into one gated core that lazily loads the file once, decides from timestamps
 * and key expiry whether to refresh, and throttles failed fetches with a retry time. Successful
 * fetches get a next-refresh time and are written back to disk with the API key moved into a
 * DPAPI-protected map, which is unprotected again on load.
 */
using System.Text;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class PortalAiSettingsCacheService : IPortalAiSettingsCacheService
{
    private const int CurrentSchemaVersion = 1;
    private const string SecretMistralApiKey = "mistralApiKey";
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(2);
    private static readonly TimeSpan RefreshRetryInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Refresh becomes due once the key expires within this margin, and BuildCacheDocument
    /// schedules the refresh this far before expiry.
    /// </summary>
    private static readonly TimeSpan ExpirySafetyMargin = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A cache older than this, measured from RefreshedAt, is unusable even as a stale fallback
    /// after a failed fetch.
    /// </summary>
    private static readonly TimeSpan OfflineCacheLifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// Passed to both Protect and Unprotect, so changing it makes previously saved keys unreadable
    /// and they load back as empty.
    /// </summary>
    private static readonly byte[] SecretEntropy = Encoding.UTF8.GetBytes("LormeVio.Connector.PortalAiCache.v1");
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly IPortalEventPublisher _portalEventPublisher;
    private readonly ILogger<PortalAiSettingsCacheService> _logger;
    private readonly Func<DateTimeOffset> _nowFactory;
    /// <summary>
    /// Serializes the whole core path so that loading, fetching, saving and the state fields below
    /// never interleave between concurrent callers.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private PortalAiSettingsCacheDocument? _cachedDocument;
    private PortalAiSettingsFetchResult? _lastFailure;
    /// <summary>
    /// MinValue lets the first call after startup fetch immediately when no cache file exists.
    /// </summary>
    private DateTimeOffset _nextRefreshAttemptAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Set after the first load attempt even when the file is missing or corrupt, so the file is
    /// read at most once per instance.
    /// </summary>
    private bool _initialized;

    public PortalAiSettingsCacheService(
        IPortalEventPublisher portalEventPublisher,
        ILogger<PortalAiSettingsCacheService> logger)
        : this(portalEventPublisher, logger, ConnectorStoragePaths.ResolvePortalAiSettingsCacheFilePath(null, null), () => DateTimeOffset.UtcNow)
    {
    }

    public PortalAiSettingsCacheService(
        IPortalEventPublisher portalEventPublisher,
        ILogger<PortalAiSettingsCacheService> logger,
        string cacheFilePath,
        Func<DateTimeOffset> nowFactory)
    {
        _portalEventPublisher = portalEventPublisher;
        _logger = logger;
        _nowFactory = nowFactory;
        CacheFilePath = ConnectorStoragePaths.ResolveConfiguredPath(cacheFilePath);
    }

    public string CacheFilePath { get; }

    public Task<PortalAiSettingsFetchResult> GetSettingsAsync(CancellationToken cancellationToken)
    {
        return GetSettingsCoreAsync(forceRefresh: false, cancellationToken);
    }

    public Task<PortalAiSettingsFetchResult> ForceRefreshAsync(CancellationToken cancellationToken)
    {
        return GetSettingsCoreAsync(forceRefresh: true, cancellationToken);
    }

    private async Task<PortalAiSettingsFetchResult> GetSettingsCoreAsync(
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        // The wait sits outside the try so that a cancelled wait, which never acquired the gate,
        // does not reach the Release in finally.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await EnsureLoadedAsync(cancellationToken);

            var now = _nowFactory();
            var hasUsableCache = IsCacheUsable(_cachedDocument, now);
            // A fetch is wanted when forced, when the cache is unusable, or when it is due; a
            // non-forced fetch additionally waits for _nextRefreshAttemptAt, so after a failure at
            // 10:00 callers get the fallback until 10:01.
            var shouldRefresh = forceRefresh || !hasUsableCache || IsRefreshDue(_cachedDocument, now);
            var canAttemptRefresh = forceRefresh || now >= _nextRefreshAttemptAt;

            // Fresh, usable cache: no network call.
            if (!shouldRefresh && hasUsableCache && _cachedDocument is not null)
            {
                return BuildCachedResult(_cachedDocument, stale: false);
            }

            // Throttled: returns the stale cache tagged with the last failure, else the last
            // failure itself, else a generic failure when nothing has been fetched yet.
            if (!canAttemptRefresh)
            {
                if (hasUsableCache && _cachedDocument is not null)
                {
                    return BuildCachedResult(_cachedDocument, stale: true, fallbackReason: _lastFailure?.Message);
                }

                return _lastFailure ?? PortalAiSettingsFetchResult.Fail(
                    "Portal-AI-Einstellungen konnten noch nicht geladen werden. Der nächste Versuch läuft automatisch.");
            }

            var portalResult = await _portalEventPublisher.FetchTenantAiSettingsAsync(cancellationToken);
            if (portalResult.Success && portalResult.Data is not null)
            {
                // The new document replaces the in-memory one with its plaintext key intact; only
                // the persisted copy has the key protected.
                _cachedDocument = BuildCacheDocument(portalResult.Data, now);
                await SaveDocumentAsync(_cachedDocument, cancellationToken);
                // Aligns the throttle with the scheduled refresh so no fetch is tried before
                // NextRefreshAt unless forced.
                _nextRefreshAttemptAt = _cachedDocument.NextRefreshAt;
                _lastFailure = null;

                return PortalAiSettingsFetchResult.Ok(
                    "Portal-AI-Einstellungen erfolgreich geladen.",
                    portalResult.Data,
                    BuildMetadata(portalResult.Metadata, _cachedDocument, source: "portal"));
            }

            _lastFailure = portalResult;
            // Failed fetches are retried no sooner than one minute later unless ForceRefreshAsync
            // is used.
            _nextRefreshAttemptAt = now.Add(RefreshRetryInterval);

            if (hasUsableCache && _cachedDocument is not null)
            {
                _logger.LogWarning(
                    "Portal-AI-Refresh fehlgeschlagen. Lokaler Cache bleibt aktiv. {Message}",
                    portalResult.Message);

                // A usable cache turns a failed fetch into a successful result whose message is
                // prefixed with the failure reason.
                return BuildCachedResult(_cachedDocument, stale: true, fallbackReason: portalResult.Message);
            }

            // No usable cache: the portal failure is returned unchanged.
            return portalResult;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
        {
            return;
        }

        _cachedDocument = await LoadDocumentAsync(cancellationToken);
        _initialized = true;
        if (_cachedDocument is not null)
        {
            // Restores the schedule after a restart, so a loaded cache is not fetched again before
            // its NextRefreshAt.
            _nextRefreshAttemptAt = _cachedDocument.NextRefreshAt;
        }
    }

    private async Task<PortalAiSettingsCacheDocument?> LoadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(CacheFilePath))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(CacheFilePath);
            var document = await JsonSerializer.DeserializeAsync<PortalAiSettingsCacheDocument>(stream, SerializerOptions, cancellationToken);
            // A file without settings counts as no cache at all.
            if (document?.Settings is null)
            {
                return null;
            }

            // Puts the key from the protected map back into the settings for in-memory use.
            var normalizedSettings = ApplyProtectedSecrets(document.Settings, document.ProtectedSecrets);
            return document with
            {
                Settings = normalizedSettings
            };
        }
        catch (Exception ex)
        {
            // Corrupt or unreadable files are logged and treated as absent; the next successful
            // fetch overwrites them.
            _logger.LogWarning(ex, "Portal-AI-Cache konnte nicht geladen werden: {CacheFilePath}", CacheFilePath);
            return null;
        }
    }

    private async Task SaveDocumentAsync(PortalAiSettingsCacheDocument document, CancellationToken cancellationToken)
    {
        var directoryPath = Path.GetDirectoryName(CacheFilePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        var protectedSecrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sanitizedSettings = document.Settings;
        // Only a non-blank key is protected; if protection fails the key stays in the settings as
        // written.
        if (!string.IsNullOrWhiteSpace(document.Settings.MistralApiKey))
        {
            if (TryProtectSecret(document.Settings.MistralApiKey, out var protectedApiKey))
            {
                protectedSecrets[SecretMistralApiKey] = protectedApiKey;
                // The plaintext is blanked in the persisted copy while HasApiKey records that a
                // protected key exists.
                sanitizedSettings = document.Settings with
                {
                    MistralApiKey = string.Empty,
                    HasApiKey = true
                };
            }
            else
            {
                _logger.LogWarning(
                    "Portal-AI-Temp-Key konnte nicht verschlüsselt gespeichert werden und bleibt als Klartext-Fallback im Cache erhalten.");
            }
        }

        var persistedDocument = document with
        {
            Settings = sanitizedSettings,
            ProtectedSecrets = protectedSecrets.Count == 0 ? null : protectedSecrets
        };

        // File.Create truncates any existing file, so the whole cache is rewritten on each save.
        await using var stream = File.Create(CacheFilePath);
        await JsonSerializer.SerializeAsync(stream, persistedDocument, SerializerOptions, cancellationToken);
    }

    /// <summary>
    /// Always returns success with the cached settings; stale only changes the message, and only
    /// when a reason is given.
    /// </summary>
    private static PortalAiSettingsFetchResult BuildCachedResult(
        PortalAiSettingsCacheDocument document,
        bool stale,
        string? fallbackReason = null)
    {
        var metadata = BuildMetadata(metadata: null, document, source: "portal-cache");
        if (!string.IsNullOrWhiteSpace(fallbackReason))
        {
            metadata["cacheFallbackReason"] = fallbackReason;
        }

        // For example, stale with reason "X" gives "X" followed by the cache notice, while stale
        // without a reason gives the plain cache notice.
        var message = stale && !string.IsNullOrWhiteSpace(fallbackReason)
            ? fallbackReason + " Letzte gültige Portal-AI-Einstellungen aus lokalem Cache aktiv."
            : "Portal-AI-Einstellungen aus lokalem Cache aktiv.";

        return PortalAiSettingsFetchResult.Ok(
            message,
            document.Settings,
            metadata);
    }

    private static Dictionary<string, string> BuildMetadata(
        IReadOnlyDictionary<string, string>? metadata,
        PortalAiSettingsCacheDocument document,
        string source)
    {
        // Copies any portal metadata case-insensitively, then overwrites source and cache
        // timestamps, formatted as round-trip "O" strings.
        var result = metadata is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase);

        result["source"] = source;
        result["cacheRefreshedAt"] = document.RefreshedAt.ToString("O");
        result["cacheNextRefreshAt"] = document.NextRefreshAt.ToString("O");
        if (document.Settings.MistralApiKeyExpiresAt.HasValue)
        {
            result["mistralApiKeyExpiresAt"] = document.Settings.MistralApiKeyExpiresAt.Value.ToString("O");
        }

        return result;
    }

    /// <summary>
    /// Prefers a plaintext key already in the settings, else the protected map; an unprotect
    /// failure yields empty, which ends as a null key with HasApiKey false.
    /// </summary>
    private static PortalAiSettingsSnapshot ApplyProtectedSecrets(
        PortalAiSettingsSnapshot settings,
        IReadOnlyDictionary<string, string>? protectedSecrets)
    {
        var mistralApiKey = settings.MistralApiKey ?? string.Empty;
        if (string.IsNullOrWhiteSpace(mistralApiKey) &&
            protectedSecrets is not null &&
            protectedSecrets.TryGetValue(SecretMistralApiKey, out var protectedApiKey))
        {
            mistralApiKey = UnprotectSecret(protectedApiKey);
        }

        return settings with
        {
            MistralApiKey = string.IsNullOrWhiteSpace(mistralApiKey) ? null : mistralApiKey,
            HasApiKey = !string.IsNullOrWhiteSpace(mistralApiKey)
        };
    }

    /// <summary>
    /// Usable means settings exist, they were refreshed at most seven days ago and the key has no
    /// expiry or has not expired; settings refreshed eight days ago are unusable even without a key
    /// expiry.
    /// </summary>
    private static bool IsCacheUsable(PortalAiSettingsCacheDocument? document, DateTimeOffset now)
    {
        if (document?.Settings is null)
        {
            return false;
        }

        if (now - document.RefreshedAt > OfflineCacheLifetime)
        {
            return false;
        }

        return document.Settings.MistralApiKeyExpiresAt is null ||
               document.Settings.MistralApiKeyExpiresAt > now;
    }

    /// <summary>
    /// Due when there are no settings, NextRefreshAt has passed, or the key expires within the
    /// five-minute margin.
    /// </summary>
    private static bool IsRefreshDue(PortalAiSettingsCacheDocument? document, DateTimeOffset now)
    {
        if (document?.Settings is null)
        {
            return true;
        }

        if (now >= document.NextRefreshAt)
        {
            return true;
        }

        return document.Settings.MistralApiKeyExpiresAt is not null &&
               document.Settings.MistralApiKeyExpiresAt <= now.Add(ExpirySafetyMargin);
    }

    /// <summary>
    /// Example: at 12:00 with a key expiring at 13:00, the next refresh is the earlier of 14:00 and
    /// 12:55, so 12:55; a key expiring at 12:03 gives 11:58, which is not after now, so 12:01 is
    /// used.
    /// </summary>
    private static PortalAiSettingsCacheDocument BuildCacheDocument(
        PortalAiSettingsSnapshot settings,
        DateTimeOffset now)
    {
        var nextRefreshAt = now.Add(RefreshInterval);
        if (settings.MistralApiKeyExpiresAt is not null)
        {
            var expiryBasedRefresh = settings.MistralApiKeyExpiresAt.Value.Subtract(ExpirySafetyMargin);
            if (expiryBasedRefresh < nextRefreshAt)
            {
                nextRefreshAt = expiryBasedRefresh;
            }
        }

        if (nextRefreshAt <= now)
        {
            nextRefreshAt = now.Add(RefreshRetryInterval);
        }

        return new PortalAiSettingsCacheDocument(
            CurrentSchemaVersion,
            now,
            nextRefreshAt,
            settings,
            ProtectedSecrets: null);
    }

    /// <summary>
    /// Tries CurrentUser scope first and then LocalMachine; on success the output is Base64 text
    /// for the JSON file.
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
            var plaintextBytes = Encoding.UTF8.GetBytes(plaintextSecret);
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                plaintextBytes,
                SecretEntropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            protectedValue = Convert.ToBase64String(protectedBytes);
            return true;
        }
        catch
        {
            try
            {
                var plaintextBytes = Encoding.UTF8.GetBytes(plaintextSecret);
                var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    plaintextBytes,
                    SecretEntropy,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine);
                protectedValue = Convert.ToBase64String(protectedBytes);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Mirrors TryProtectSecret with the same scope order, returning trimmed plaintext or empty
    /// when Base64 decoding or both scopes fail.
    /// </summary>
    private static string UnprotectSecret(string protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue))
        {
            return string.Empty;
        }

        try
        {
            var protectedBytes = Convert.FromBase64String(protectedValue.Trim());
            var plaintextBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                protectedBytes,
                SecretEntropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plaintextBytes).Trim();
        }
        catch
        {
            try
            {
                var protectedBytes = Convert.FromBase64String(protectedValue.Trim());
                var plaintextBytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    protectedBytes,
                    SecretEntropy,
                    System.Security.Cryptography.DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(plaintextBytes).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Shape of the cache file with fixed JSON names; SchemaVersion is written but not checked when
    /// loading.
    /// </summary>
    private sealed record PortalAiSettingsCacheDocument(
        [property: System.Text.Json.Serialization.JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("refreshedAt")] DateTimeOffset RefreshedAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("nextRefreshAt")] DateTimeOffset NextRefreshAt,
        [property: System.Text.Json.Serialization.JsonPropertyName("settings")] PortalAiSettingsSnapshot Settings,
        [property: System.Text.Json.Serialization.JsonPropertyName("protectedSecrets")] Dictionary<string, string>? ProtectedSecrets);
}
