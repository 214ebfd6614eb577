/*
 * Caches transcripts on disk, keyed by the lower-case hex SHA-256 of a recording file.
 * ComputeHashAsync produces the key, StoreAsync writes the entry as indented camelCase JSON named
 * after the key, TryGetAsync reads it back, and CleanupExpiredAsync sweeps the directory. Expiry
 * compares an entry's CreatedAt with a TTL in days passed on each call, and a TTL of zero or less
 * disables it. A hit rewrites the file to refresh LastAccessAt. Expired or unreadable entries met
 * on lookup are deleted, while the sweep deletes expired ones but leaves unreadable files in
 * place.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Content-addressable Cache: Aufnahmen werden ueber den SHA-256 ihres Inhalts adressiert, Transkripte liegen als
/// kleine JSON-Dateien (Dateiname = Hash) im Transkript-Cache-Verzeichnis. Abgelaufene oder unleserliche
/// Eintraege werden verworfen.
/// </summary>
public sealed class TranscriptionCacheStore : ITranscriptionCacheStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly ILogger<TranscriptionCacheStore> _logger;
    /// <summary>
    /// A single slot, taken only by StoreAsync, so two stores within this instance, even of the
    /// same hash, cannot interleave their writes.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public TranscriptionCacheStore(ILogger<TranscriptionCacheStore> logger)
    {
        _logger = logger;
        // Resolved once at construction; StoreAsync creates the directory on demand.
        CacheDirectory = ConnectorStoragePaths.ResolveTranscriptionCacheDirectory(null, null);
    }

    public string CacheDirectory { get; }

    /// <summary>
    /// The file is streamed into the hash, and the 64 lower-case hex characters are used unchanged
    /// as the cache file name.
    /// </summary>
    public async Task<string> ComputeHashAsync(string filePath, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(filePath);
        var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hashBytes).ToLowerInvariant();
    }

    public async Task<TranscriptionCacheEntry?> TryGetAsync(
        string hash,
        int ttlDays,
        CancellationToken cancellationToken)
    {
        // A missing file is a plain miss with no logging.
        var path = BuildEntryPath(hash);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var entry = await JsonSerializer.DeserializeAsync<TranscriptionCacheEntry>(
                stream,
                JsonOptions,
                cancellationToken);
            // The read handle is closed before the refresh because File.Create on the same path
            // would fail against the still-open stream; the later implicit dispose then does
            // nothing.
            await stream.DisposeAsync();
            if (entry is null)
            {
                return null;
            }

            if (IsExpired(entry, ttlDays))
            {
                _logger.LogDebug(
                    "Cache-Eintrag {Hash} ist abgelaufen ({Age} Tage > TTL {Ttl}).",
                    hash,
                    (DateTimeOffset.UtcNow - entry.CreatedAt).TotalDays,
                    ttlDays);
                TryDeleteEntry(path);
                return null;
            }

            // LastAccessAt best-effort aktualisieren — Fehler davon duerfen den Treffer nicht entwerten.
            try
            {
                // A failed refresh is logged at Debug level, and the entry that was read is still
                // returned as a hit.
                var refreshed = entry with { LastAccessAt = DateTimeOffset.UtcNow };
                await using var writeStream = File.Create(path);
                await JsonSerializer.SerializeAsync(writeStream, refreshed, JsonOptions, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "LastAccessAt für Cache-Eintrag {Hash} konnte nicht aktualisiert werden.", hash);
            }

            return entry;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // A corrupt or unreadable file is deleted, so the next lookup for this hash is a plain
            // miss.
            _logger.LogWarning(ex, "Cache-Eintrag {Hash} unleserlich, wird verworfen.", hash);
            TryDeleteEntry(path);
            return null;
        }
    }

    public async Task StoreAsync(TranscriptionCacheEntry entry, CancellationToken cancellationToken)
    {
        // Created before the lock is taken; this does nothing when the directory already exists.
        Directory.CreateDirectory(CacheDirectory);
        var path = BuildEntryPath(entry.Hash);

        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            // File.Create truncates an existing file, so storing a hash that is already cached
            // replaces that entry.
            await using var stream = File.Create(path);
            await JsonSerializer.SerializeAsync(stream, entry, JsonOptions, cancellationToken);
            _logger.LogDebug(
                "Transkript im Cache abgelegt: {Hash} ({Size} Zeichen).",
                entry.Hash,
                entry.TranscriptText.Length);
        }
        catch (Exception ex)
        {
            // Write failures, including cancellation during serialization, are logged and
            // swallowed; cancellation while waiting for the lock throws before the try and
            // propagates.
            _logger.LogWarning(ex, "Cache-Schreibvorgang für {Hash} fehlgeschlagen.", entry.Hash);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task with the number of deleted files,
    /// or 0 when the directory does not exist.
    /// </summary>
    public Task<int> CleanupExpiredAsync(int ttlDays, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(CacheDirectory))
        {
            return Task.FromResult(0);
        }

        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(CacheDirectory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var stream = File.OpenRead(file);
                var entry = JsonSerializer.Deserialize<TranscriptionCacheEntry>(stream, JsonOptions);
                // A file whose JSON is literally null deserializes to null and is therefore
                // deleted along with expired entries.
                if (entry is not null && !IsExpired(entry, ttlDays))
                {
                    continue;
                }

                // The handle must be closed before File.Delete, because an open read stream would
                // block the deletion.
                stream.Dispose();
                File.Delete(file);
                removed++;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // Unreadable or locked files are skipped, not deleted, unlike the behaviour of
                // TryGetAsync.
                _logger.LogDebug(ex, "Cache-Datei {File} unleserlich oder gesperrt, wird ignoriert.", file);
            }
        }

        if (removed > 0)
        {
            _logger.LogInformation(
                "Transkript-Cache: {Count} abgelaufene Einträge gelöscht (TTL {Ttl} Tage).",
                removed,
                ttlDays);
        }

        return Task.FromResult(removed);
    }

    private string BuildEntryPath(string hash)
    {
        return Path.Combine(CacheDirectory, hash + ".json");
    }

    private static bool IsExpired(TranscriptionCacheEntry entry, int ttlDays)
    {
        // A TTL of zero or less means entries never expire.
        if (ttlDays <= 0)
        {
            return false;
        }

        // With a TTL of 30, an entry created 30.5 days ago is expired (30.5 > 30), while one
        // exactly 30.0 days old is kept.
        return (DateTimeOffset.UtcNow - entry.CreatedAt).TotalDays > ttlDays;
    }

    /// <summary>
    /// Only IO and access errors are caught and logged; File.Delete does not throw for a file that
    /// is already gone.
    /// </summary>
    private void TryDeleteEntry(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Abgelaufener Cache-Eintrag {Path} konnte nicht gelöscht werden.", path);
        }
    }
}
