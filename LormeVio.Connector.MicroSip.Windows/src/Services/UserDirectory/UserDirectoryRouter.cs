using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services.UserDirectory;

public sealed class UserDirectoryRouter
{
    // Provider results (typically a Portal HTTP call) are cached so the selection dialog
    // does not wait for a roundtrip every time.
    // A cached *error* or empty list goes stale quickly (e.g. transient network failure);
    // a successful, non-empty list stays fresh longer. Stale entries are still served
    // while a background refresh runs.
    private static readonly TimeSpan FreshTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan FailureRetryTtl = TimeSpan.FromMinutes(1);

    private sealed record CachedUserList(AssignableUserList List, DateTimeOffset FetchedAt);

    private readonly IReadOnlyDictionary<string, IUserDirectoryProvider> _providers;
    private readonly ILogger<UserDirectoryRouter> _logger;
    private readonly ConcurrentDictionary<string, CachedUserList> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _refreshInFlight =
        new(StringComparer.OrdinalIgnoreCase);

    public UserDirectoryRouter(
        IEnumerable<IUserDirectoryProvider> providers,
        ILogger<UserDirectoryRouter> logger)
    {
        _providers = providers.ToDictionary(p => p.Target, StringComparer.OrdinalIgnoreCase);
        _logger = logger;
    }

    public async Task<AssignableUserList> ListAsync(string target, CancellationToken cancellationToken)
    {
        var normalized = (target ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized) || !_providers.TryGetValue(normalized, out var provider))
        {
            return new AssignableUserList(
                normalized,
                false,
                $"Unbekanntes Zielsystem '{target}'. Erlaubt: {string.Join(", ", _providers.Keys.OrderBy(k => k))}.",
                Array.Empty<AssignableUser>(),
                null);
        }

        if (_cache.TryGetValue(normalized, out var cached))
        {
            // Only a successful, non-empty list earns the 10-minute TTL; failures and empty lists
            // are retried after 1 minute.
            var ttl = cached.List.Success && cached.List.Users.Count > 0 ? FreshTtl : FailureRetryTtl;
            // Stale entries are still returned at once; the refresh started here updates the cache
            // for later calls.
            if (DateTimeOffset.UtcNow - cached.FetchedAt > ttl)
            {
                // Serve last-known data instantly, refresh in the background.
                TriggerBackgroundRefresh(normalized, provider);
            }
            return cached.List;
        }

        // Only a cache miss waits for the provider, and it uses the caller's token.
        return await FetchAndCacheAsync(normalized, provider, cancellationToken);
    }

    /// <summary>
    /// Warms the directory cache for every registered target that is not cached yet.
    /// </summary>
    public async Task PrefetchAllAsync(CancellationToken cancellationToken)
    {
        foreach (var (target, provider) in _providers)
        {
            // Targets that are already cached, fresh or stale, are skipped, so prefetch never
            // refreshes existing entries.
            if (_cache.ContainsKey(target))
            {
                continue;
            }

            try
            {
                // FetchAndCacheAsync turns provider failures into cached error lists, so one
                // target failing does not stop the others.
                await FetchAndCacheAsync(target, provider, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }
    }

    private async Task<AssignableUserList> FetchAndCacheAsync(
        string target,
        IUserDirectoryProvider provider,
        CancellationToken cancellationToken)
    {
        AssignableUserList list;
        try
        {
            list = await provider.ListUsersAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "User-Directory-Provider {Target} fehlgeschlagen.", target);
            list = new AssignableUserList(
                target,
                false,
                "Provider-Fehler: " + ex.GetBaseException().Message,
                Array.Empty<AssignableUser>(),
                null);
        }

        // Error lists are cached too, so repeated calls within the retry TTL do not hit a failing
        // provider again.
        _cache[target] = new CachedUserList(list, DateTimeOffset.UtcNow);
        return list;
    }

    private void TriggerBackgroundRefresh(string target, IUserDirectoryProvider provider)
    {
        // At most one background refresh runs per target; concurrent stale reads return without
        // starting another.
        if (!_refreshInFlight.TryAdd(target, 0))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The refresh uses no token, because it must outlive the request that triggered
                // it.
                await FetchAndCacheAsync(target, provider, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Hintergrund-Refresh der User-Liste {Target} fehlgeschlagen.", target);
            }
            finally
            {
                // The in-flight marker is removed even on failure, so a later stale read can
                // retry.
                _refreshInFlight.TryRemove(target, out _);
            }
        });
    }
}
