/*
 * Produces the connector's LicenseState from local settings, the validated master bypass token,
 * portal signals fetched over the network and a positive cache persisted as JSON. Each refresh
 * runs under one semaphore. It loads the cache once, detects key or tenant changes, validates the
 * bypass, fetches portal signals at most every 15 minutes unless forced, passes everything to
 * LicenseStateEvaluator and stores the outcome in Current. Only successful online results renew
 * the on-disk cache. StateChanged fires only when the status or the blocked flag changes, and
 * offline evaluation reuses the portal results kept in memory.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.HC24MasterBypass;

namespace LormeVio.Connector.MicroSip.Windows.Services.License;

/// <summary>
/// Standard-Implementierung des <see cref="ILicenseStateService"/>. Kombiniert lokale
/// Voraussetzungen (API-Key/Tenant), den validierten Master-Bypass, portal-gelieferte
/// Cache-Signale (<c>/connector/self</c> + Abo-Lookup) und einen lokalen Positiv-Cache zur
/// Offline-Toleranz. Die Auswertung selbst ist in dem reinen
/// <see cref="LicenseStateEvaluator"/> implementiert.
/// </summary>
public sealed class LicenseStateService : ILicenseStateService
{
    private readonly IConnectorSettingsStore _settingsStore;
    private readonly IConnectorPermissionsService _permissionsService;
    private readonly IPortalEventPublisher _portalEventPublisher;
    private readonly ILogger<LicenseStateService> _logger;
    private readonly string _stateFilePath;
    /// <summary>
    /// Serializes RefreshCoreAsync, so only one caller at a time mutates the cache, the fingerprint
    /// and the last portal results below.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HC24MasterTokenValidator _bypassValidator = new();
    private LicenseCacheDocument _cache = new();
    private bool _cacheLoaded;
    /// <summary>
    /// MinValue makes the first networked refresh always fetch.
    /// </summary>
    private DateTimeOffset _lastNetworkRefreshAt = DateTimeOffset.MinValue;
    private ConnectorSelfFetchResult? _lastSelf;
    private PortalTenantSubscriptionLookupResult? _lastLookup;
    private string? _lastKeyFingerprint;
    /// <summary>
    /// Volatile so Current can be read without taking the gate while a refresh replaces the value.
    /// </summary>
    private volatile LicenseState _current;

    private static readonly TimeSpan NetworkRefreshInterval = TimeSpan.FromMinutes(15);

    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public LicenseStateService(
        IConnectorSettingsStore settingsStore,
        IConnectorPermissionsService permissionsService,
        IPortalEventPublisher portalEventPublisher,
        ILogger<LicenseStateService> logger)
        : this(settingsStore, permissionsService, portalEventPublisher, logger, ConnectorStoragePaths.ResolveLicenseStateFilePath())
    {
    }

    public LicenseStateService(
        IConnectorSettingsStore settingsStore,
        IConnectorPermissionsService permissionsService,
        IPortalEventPublisher portalEventPublisher,
        ILogger<LicenseStateService> logger,
        string stateFilePath)
    {
        _settingsStore = settingsStore;
        _permissionsService = permissionsService;
        _portalEventPublisher = portalEventPublisher;
        _logger = logger;
        _stateFilePath = ConnectorStoragePaths.ResolveConfiguredPath(stateFilePath);
        // Fail-open bis zur ersten Prüfung — ein Laufzeitfehler nach dem Start darf nicht die
        // ganze Bridge blockieren.
        _current = LicenseState.Unknown(null, DateTimeOffset.UtcNow);
    }

    public LicenseState Current => _current;

    public event Action<LicenseState>? StateChanged;

    /// <summary>
    /// Never contacts the portal, but still evaluates with the self and lookup results kept from
    /// the last online refresh.
    /// </summary>
    public Task<LicenseState> EvaluateOfflineAsync(CancellationToken cancellationToken) =>
        RefreshCoreAsync(forceRefresh: false, allowNetwork: false, cancellationToken);

    public Task<LicenseState> RefreshAsync(bool forceRefresh, CancellationToken cancellationToken) =>
        RefreshCoreAsync(forceRefresh, allowNetwork: true, cancellationToken);

    private async Task<LicenseState> RefreshCoreAsync(bool forceRefresh, bool allowNetwork, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureCacheLoaded();
            ConnectorSettings settings = await _settingsStore.GetAsync(cancellationToken).ConfigureAwait(false);
            var tenant = settings.TenantIdentifier?.Trim();
            // A key equal to "change-me", compared case-insensitively after trimming, counts as no
            // key.
            bool hasApiKey = !string.IsNullOrWhiteSpace(settings.ApiKey) &&
                             !string.Equals(settings.ApiKey.Trim(), "change-me", StringComparison.OrdinalIgnoreCase);

            // Einen neuen Portal-API-Key einzugeben setzt eine eventuelle Portal-Sperre zurück,
            // ohne dass dafür die Bridge neu gestartet werden muss: Key- oder Tenant-Wechsel
            // invalidiert den Offline-Cache und erzwingt eine frische Live-Prüfung.
            string keyFingerprint = $"{tenant}|{(hasApiKey ? settings.ApiKey!.Trim().GetHashCode() : 0)}";
            // The first call only records the fingerprint. Any later difference forces a refresh
            // and discards the in-memory portal results. The positive cache is reset only when the
            // tenant differs case-insensitively, so a new key for the same tenant keeps it.
            if (_lastKeyFingerprint is not null && !string.Equals(_lastKeyFingerprint, keyFingerprint, StringComparison.Ordinal))
            {
                _logger.LogInformation("Portal-Key oder Tenant wurde geändert — Lizenz wird neu geprüft.");
                forceRefresh = true;
                _lastSelf = null;
                _lastLookup = null;
                if (!string.Equals(_cache.TenantIdentifier, tenant, StringComparison.OrdinalIgnoreCase))
                {
                    _cache = new LicenseCacheDocument { TenantIdentifier = tenant };
                }
            }
            _lastKeyFingerprint = keyFingerprint;
            DateTimeOffset now = DateTimeOffset.UtcNow;

            // An absent tenant is passed as an empty string, which makes the validator skip its
            // tenant match.
            MasterTokenValidationResult bypass = _bypassValidator.Validate(settings.MasterBypassToken, tenant ?? string.Empty, now);

            // Example: if the last fetch was 10 minutes ago and the refresh is not forced,
            // needNetwork is false. Once 15 minutes or more have passed, it becomes true.
            bool needNetwork = forceRefresh || now - _lastNetworkRefreshAt >= NetworkRefreshInterval;
            // An active bypass suppresses portal calls entirely, and so does a missing key or
            // tenant.
            if (allowNetwork && hasApiKey && tenant is not null && !bypass.IsActive && needNetwork)
            {
                await FetchOnlineSignalsAsync(forceRefresh, tenant, cancellationToken).ConfigureAwait(false);
                // Set even when the fetch swallowed errors, so a failing portal is retried only
                // after the interval or on a forced refresh. A cancellation skips this line and
                // propagates to the caller.
                _lastNetworkRefreshAt = now;
            }

            var input = new LicenseEvaluationInput(
                hasApiKey,
                tenant,
                bypass,
                _lastSelf,
                _lastLookup,
                _cache.LastPositiveCheckAt,
                _cache.LastSubscriptionState,
                _cache.LastTrialEndsAt);

            // The evaluator receives the same now that was used for the bypass check.
            LicenseState next = LicenseStateEvaluator.Evaluate(input, now);

            // Positiv-Evidenz bleibt für die Offline-Toleranz.
            bool positiveEvidence = !next.IsBlocked && !next.Offline &&
                                    next.Status is LicenseStatus.Active or LicenseStatus.Trial or LicenseStatus.MasterBypass;
            // Only online, unblocked Active, Trial or MasterBypass results renew the timestamp. Offline
            // or blocked results leave the previous cache untouched, so its age keeps growing.
            if (positiveEvidence)
            {
                // Replaces the whole document and ties it to the current tenant. SubscriptionState
                // and TrialEndsAt are taken from the evaluated state.
                _cache = new LicenseCacheDocument
                {
                    TenantIdentifier = tenant,
                    LastPositiveCheckAt = now,
                    LastSubscriptionState = next.SubscriptionState,
                    LastTrialEndsAt = next.TrialEndsAt,
                };
                // A failed write is only logged, so the in-memory cache stays renewed for this
                // process even if the file is stale.
                SaveCache();
            }

            // Runs for every outcome, blocked ones included, so Current always reflects the latest
            // evaluation.
            Publish(next);
            return next;
        }
        finally
        {
            // Released in finally, so an exception or cancellation from the settings store or the
            // fetch does not leave later refreshes waiting forever.
            _gate.Release();
        }
    }

    /// <summary>
    /// Asks connector/self first and queries the subscription lookup only when self yields no
    /// subscription state, so at most one of the two results is kept. Failures other than
    /// cancellation clear the affected result instead of throwing.
    /// </summary>
    private async Task FetchOnlineSignalsAsync(bool forceRefresh, string tenant, CancellationToken cancellationToken)
    {
        try
        {
            ConnectorSelfFetchResult selfResult = forceRefresh
                ? await _permissionsService.ForceRefreshAsync(cancellationToken).ConfigureAwait(false)
                : await _permissionsService.GetAsync(cancellationToken).ConfigureAwait(false);
            _lastSelf = selfResult;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller's token is honoured. RefreshCoreAsync then leaves
            // _lastNetworkRefreshAt unchanged.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "connector/self für die Lizenzprüfung nicht abrufbar.");
            _lastSelf = null;
        }

        // An unsuccessful self result counts as having no subscription state, which leads to the
        // lookup.
        var subscriptionState = _lastSelf?.Success == true ? _lastSelf.Data?.SubscriptionState : null;
        if (!string.IsNullOrEmpty(subscriptionState))
        {
            // connector/self ist die führende Quelle — kein zusätzlicher Lookup nötig.
            _lastLookup = null;
            return;
        }

        try
        {
            _lastLookup = await _portalEventPublisher
                .FetchTenantSubscriptionLookupAsync(tenant, cancellationToken)
                .ConfigureAwait(false);
            // A failed lookup result is still stored, so the evaluator can see its Success flag.
            if (!_lastLookup.Success)
            {
                _logger.LogDebug("Abo-Lookup fehlgeschlagen: {Message}", _lastLookup.Message);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Abo-Lookup für die Lizenzprüfung nicht abrufbar.");
            _lastLookup = null;
        }
    }

    private void Publish(LicenseState next)
    {
        LicenseState previous = _current;
        _current = next;
        // Current is updated even when nothing is logged or raised. Changes to the message, the
        // trial date or other fields alone do not trigger StateChanged.
        if (previous.Status == next.Status && previous.IsBlocked == next.IsBlocked)
        {
            return;
        }

        if (next.IsBlocked)
        {
            _logger.LogWarning("Bridge gesperrt ({Status}): {Message}", next.Status, next.Message);
        }
        else
        {
            _logger.LogInformation("Bridge freigegeben ({Status}): {Message}", next.Status, next.Message);
        }

        try
        {
            // Handlers run synchronously while the gate is held. A throwing handler is logged and
            // does not abort the refresh.
            StateChanged?.Invoke(next);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lizenz-StateChanged-Handler hat eine Ausnahme geworfen.");
        }
    }

    private void EnsureCacheLoaded()
    {
        if (_cacheLoaded)
        {
            return;
        }

        // Set before reading, so a missing or unreadable file is not retried on later refreshes,
        // and the default empty cache stays in use.
        _cacheLoaded = true;
        try
        {
            if (!File.Exists(_stateFilePath))
            {
                return;
            }

            string json = File.ReadAllText(_stateFilePath);
            LicenseCacheDocument? loaded = JsonSerializer.Deserialize<LicenseCacheDocument>(json, SerializerOptions);
            if (loaded is not null)
            {
                // A file containing JSON null leaves the current cache in place.
                _cache = loaded;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lizenz-Cache konnte nicht geladen werden.");
        }
    }

    private void SaveCache()
    {
        try
        {
            string? directory = Path.GetDirectoryName(_stateFilePath);
            // GetDirectoryName gives null or empty for a bare file name, and then no directory is
            // created.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Overwrites the previous file. Web defaults make the written property names
            // camelCase.
            File.WriteAllText(_stateFilePath, JsonSerializer.Serialize(_cache, SerializerOptions));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Lizenz-Cache konnte nicht geschrieben werden.");
        }
    }

    /// <summary>Lokaler Positiv-Cache, damit die Lizenz bei kurzem Netz-Ausfall freigegeben bleibt.</summary>
    private sealed class LicenseCacheDocument
    {
        /// <summary>
        /// Records which tenant the evidence belongs to. A key change for a different tenant
        /// discards the document.
        /// </summary>
        public string? TenantIdentifier { get; init; }

        /// <summary>
        /// Null until the first positive online result has been stored.
        /// </summary>
        public DateTimeOffset? LastPositiveCheckAt { get; init; }

        public string? LastSubscriptionState { get; init; }

        public DateTimeOffset? LastTrialEndsAt { get; init; }
    }
}
