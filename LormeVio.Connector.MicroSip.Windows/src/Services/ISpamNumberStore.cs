using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Shared local spam-number list.
/// </summary>
public interface ISpamNumberStore
{
    /// <summary>Absolute path of the backing file.</summary>
    string FilePath { get; }

    /// <summary>
    /// Numbers are passed raw. Matching and normalization belong to the store.
    /// </summary>
    Task<IReadOnlyCollection<SpamNumberEntry>> GetAllAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Upsert returns the stored entry, so adding an existing number updates it instead of
    /// duplicating it.
    /// </summary>
    Task<SpamNumberEntry> UpsertAsync(string phoneNumber, string? reason, string? createdBy, CancellationToken cancellationToken);
    /// <summary>
    /// RemoveAsync returns false when the number was not in the list.
    /// </summary>
    Task<bool> RemoveAsync(string phoneNumber, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the matching entry for <paramref name="phoneNumber"/>, or null.
    /// </summary>
    Task<SpamNumberEntry?> TryMatchAsync(string phoneNumber, CancellationToken cancellationToken);
}
