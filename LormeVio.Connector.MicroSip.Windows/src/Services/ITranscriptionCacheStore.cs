using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Caches transcriptions, keyed by a hash of the audio file. The TTL is in days on both the read
/// and the cleanup.
/// </summary>
public interface ITranscriptionCacheStore
{
    /// <summary>Berechnet den Hash des Audiofiles — Cache-Key.</summary>
    Task<string> ComputeHashAsync(string filePath, CancellationToken cancellationToken);

    /// <summary>Liefert den Cache-Eintrag, falls vorhanden und nicht abgelaufen.</summary>
    Task<TranscriptionCacheEntry?> TryGetAsync(string hash, int ttlDays, CancellationToken cancellationToken);

    /// <summary>Speichert/überschreibt Eintrag.</summary>
    Task StoreAsync(TranscriptionCacheEntry entry, CancellationToken cancellationToken);

    /// <summary>Entfernt abgelaufene Einträge. TTL in Tagen. Returns: gelöschte Anzahl.</summary>
    Task<int> CleanupExpiredAsync(int ttlDays, CancellationToken cancellationToken);

    /// <summary>Cache-Verzeichnis.</summary>
    string CacheDirectory { get; }
}
