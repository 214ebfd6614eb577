/*
 * Holds the connector's permission set from the portal's self endpoint, in memory and in a JSON
 * cache file. GetAsync and ForceRefreshAsync share GetCoreAsync, which a semaphore serializes and
 * which loads the file cache once on first use. After that it fetches only when forced or when the
 * refresh time has passed. A successful fetch replaces and persists the permissions and schedules
 * the next refresh in 15 minutes; a failure schedules a retry in 1 minute, and only an invalid key
 * clears the permissions. The public properties read the fields without the semaphore.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class ConnectorPermissionsService : IConnectorPermissionsService
{
    /// <summary>
    /// The long interval follows a successful fetch; the short one follows any failure, so errors
    /// are retried sooner.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan RefreshRetryInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; indentation only affects how
    /// the cache file looks.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly IPortalEventPublisher _portalEventPublisher;
    private readonly ILogger<ConnectorPermissionsService> _logger;
    private readonly string _cacheFilePath;
    /// <summary>
    /// A single-slot semaphore keeps fetches, cache loads and cache writes from overlapping and
    /// makes the one-time cache load race-free.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Stays default-constructed until the cache or a fetch supplies a set; IsAllowed evaluates
    /// selectors against this.
    /// </summary>
    private ConnectorPermissions _currentPermissions = new();
    /// <summary>
    /// Both flags start true, so before the first fetch the key and endpoint count as usable.
    /// </summary>
    private bool _isKeyValid = true;
    private bool _endpointAvailable = true;
    private ConnectorSelfResponse? _lastSelfResponse;
    /// <summary>
    /// MinValue makes the first call fetch at once; loading the cache does not move this time, so a
    /// fetch follows right after startup even with a cached set.
    /// </summary>
    private DateTimeOffset _nextRefreshAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastFetchedAt = DateTimeOffset.MinValue;
    private bool _initialized;

    public ConnectorPermissionsService(IPortalEventPublisher portalEventPublisher, ILogger<ConnectorPermissionsService> logger)
        : this(portalEventPublisher, logger, ConnectorStoragePaths.ResolvePermissionsCacheFilePath())
    {
    }

    /// <summary>
    /// Lets a caller choose the cache file; the other constructor uses the default location.
    /// </summary>
    public ConnectorPermissionsService(IPortalEventPublisher portalEventPublisher, ILogger<ConnectorPermissionsService> logger, string cacheFilePath)
    {
        _portalEventPublisher = portalEventPublisher;
        _logger = logger;
        _cacheFilePath = ConnectorStoragePaths.ResolveConfiguredPath(cacheFilePath);
    }

    public ConnectorPermissions CurrentPermissions => _currentPermissions;
    public bool IsKeyValid => _isKeyValid;
    public bool EndpointAvailable => _endpointAvailable;
    public int? CustomerId => _lastSelfResponse?.CustomerId;

    /// <summary>
    /// Reads the field without the gate; a refresh swaps the whole object, so a selector sees
    /// either the old set or the new one.
    /// </summary>
    public bool IsAllowed(Func<ConnectorPermissions, bool> selector) => selector(_currentPermissions);

    public Task<ConnectorSelfFetchResult> GetAsync(CancellationToken cancellationToken)
    {
        return GetCoreAsync(forceRefresh: false, cancellationToken);
    }

    public Task<ConnectorSelfFetchResult> ForceRefreshAsync(CancellationToken cancellationToken)
    {
        return GetCoreAsync(forceRefresh: true, cancellationToken);
    }

    private async Task<ConnectorSelfFetchResult> GetCoreAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        // Waiting happens outside try, so a cancelled wait throws without calling Release on a
        // slot it never got.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // _initialized is set even when loading failed, since LoadCacheAsync swallows its
            // errors; the load is attempted only once.
            if (!_initialized)
            {
                await LoadCacheAsync();
                _initialized = true;
            }

            var now = DateTimeOffset.UtcNow;
            // Inside the refresh window no request is made: Ok when a response is cached,
            // otherwise Fail with the current flags.
            if (!forceRefresh && now < _nextRefreshAt)
            {
                if (_lastSelfResponse is not null)
                {
                    return ConnectorSelfFetchResult.Ok("Permissions aus Cache.", _lastSelfResponse);
                }

                return ConnectorSelfFetchResult.Fail("Noch keine Permissions verfügbar.", null, _endpointAvailable, _isKeyValid);
            }

            var result = await _portalEventPublisher.FetchConnectorSelfAsync(cancellationToken);
            if (result.Success && result.Data is not null)
            {
                // A response without permissions counts as an empty permission set.
                _currentPermissions = result.Data.Permissions ?? new ConnectorPermissions();
                _lastSelfResponse = result.Data;
                _isKeyValid = true;
                _endpointAvailable = true;
                _lastFetchedAt = now;
                _nextRefreshAt = now + RefreshInterval;
                await SaveCacheAsync();

                _logger.LogInformation(
                    "Connector-Permissions aktualisiert. CallJournalSync={CallJournalSync}, RecordingUpload={RecordingUpload}, ContactSync={ContactSync}",
                    _currentPermissions.AllowCallJournalSync, _currentPermissions.AllowRecordingUpload, _currentPermissions.AllowContactSync);
            }
            else
            {
                // On failure the flags mirror the result, so IsKeyValid and EndpointAvailable
                // report the latest outcome.
                _isKeyValid = result.KeyValid;
                _endpointAvailable = result.EndpointAvailable;
                _nextRefreshAt = now + RefreshRetryInterval;

                if (!result.KeyValid)
                {
                    // Clears memory and file alike, so the next start does not restore permissions
                    // from the old cache.
                    _currentPermissions = new ConnectorPermissions();
                    _lastSelfResponse = null;
                    await SaveCacheAsync();
                    _logger.LogWarning("Connector-Api-Key ungültig. Alle Permissions zurückgesetzt.");
                }
                else if (!result.EndpointAvailable)
                {
                    // In this branch and the next, the previous permission set and cached response
                    // stay in use.
                    _logger.LogDebug("Connector-Self-Endpoint nicht verfügbar. Bestehendes Permission-Set wird beibehalten.");
                }
                else
                {
                    _logger.LogWarning("Connector-Self-Abruf fehlgeschlagen: {Message}", result.Message);
                }
            }

            // Returns the fetch result as received, on success and on failure.
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file, unreadable JSON or null Permissions leave the defaults in place; errors are
    /// only logged at debug.
    /// </summary>
    private async Task LoadCacheAsync()
    {
        try
        {
            if (!File.Exists(_cacheFilePath))
            {
                return;
            }

            var json = await File.ReadAllTextAsync(_cacheFilePath);
            var cached = JsonSerializer.Deserialize<PermissionsCacheDocument>(json, SerializerOptions);
            if (cached?.Permissions is not null)
            {
                _currentPermissions = cached.Permissions;
                _lastFetchedAt = cached.FetchedAt;
                _lastSelfResponse = cached.SelfResponse;
                _logger.LogDebug("Connector-Permissions aus Cache geladen (Stand: {FetchedAt}).", cached.FetchedAt);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Connector-Permissions-Cache konnte nicht geladen werden.");
        }
    }

    /// <summary>
    /// Creates the directory first; write errors are swallowed, so the in-memory state stays
    /// current even if the file lags.
    /// </summary>
    private async Task SaveCacheAsync()
    {
        try
        {
            var directory = Path.GetDirectoryName(_cacheFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var document = new PermissionsCacheDocument
            {
                Permissions = _currentPermissions,
                SelfResponse = _lastSelfResponse,
                FetchedAt = _lastFetchedAt
            };

            var json = JsonSerializer.Serialize(document, SerializerOptions);
            await File.WriteAllTextAsync(_cacheFilePath, json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Connector-Permissions-Cache konnte nicht geschrieben werden.");
        }
    }

    /// <summary>
    /// FetchedAt lets a later load restore _lastFetchedAt along with the permissions.
    /// </summary>
    private sealed class PermissionsCacheDocument
    {
        public ConnectorPermissions? Permissions { get; init; }
        public ConnectorSelfResponse? SelfResponse { get; init; }
        public DateTimeOffset FetchedAt { get; init; }
    }
}
