/*
 * Keeps the user's private contacts as a JSON list file, matched by ExternalId without regard to
 * case. Reads go straight to the list file. Writes run as update callbacks on the list file: each
 * callback changes the loaded list and returns a flag and a result. The result becomes the value
 * of the returned task. Upsert normalises the incoming contact before it is matched, so stored
 * entries always carry trimmed, non-null text and an id.
 */
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Private Kontakte des Benutzers (private-contacts.json), nach ExternalId geführt (Groß-/Kleinschreibung
/// egal). Ein Kontakt ohne ExternalId bekommt beim Speichern eine neue.
/// </summary>
public sealed class PrivateContactStore(
    ILogger<PrivateContactStore> logger,
    string? filePath = null) : IPrivateContactStore
{
    /// <summary>
    /// An empty or whitespace path falls back to the standard storage location, so the optional
    /// argument is only needed to point the store at another file.
    /// </summary>
    private readonly LocalJsonListFile<ContactDirectoryEntryResponse> _file = new(
        string.IsNullOrWhiteSpace(filePath) ? ConnectorStoragePaths.ResolvePrivateContactsFilePath() : filePath,
        logger);

    public string FilePath => _file.FilePath;

    public async Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> GetAllAsync(CancellationToken cancellationToken)
        => await _file.ReadAsync(cancellationToken);

    /// <summary>
    /// The returned contact is the normalised entry as stored, including any newly generated id, so
    /// callers should use it rather than their input.
    /// </summary>
    public Task<ContactDirectoryEntryResponse> UpsertAsync(ContactDirectoryEntryResponse contact, CancellationToken cancellationToken)
    {
        // Request bodies may leave fields out; stored entries hold empty strings instead of null.
        var entry = contact with
        {
            Name = contact.Name?.Trim() ?? string.Empty,
            Number = contact.Number?.Trim() ?? string.Empty,
            Phone = contact.Phone?.Trim() ?? string.Empty,
            Mobile = contact.Mobile?.Trim() ?? string.Empty,
            Email = contact.Email?.Trim() ?? string.Empty,
            Info = contact.Info?.Trim() ?? string.Empty,
            RecordUrl = contact.RecordUrl?.Trim() ?? string.Empty,
            ExternalId = string.IsNullOrWhiteSpace(contact.ExternalId) ? Guid.NewGuid().ToString("N") : contact.ExternalId.Trim()
        };

        return _file.UpdateAsync(
            items =>
            {
                // Matching ignores case, so upserting id "ABC" over a stored "abc" replaces that
                // entry in place and leaves it stored as "ABC".
                var index = items.FindIndex(item => IsSameId(item, entry.ExternalId));
                if (index >= 0)
                {
                    items[index] = entry;
                }
                else
                {
                    items.Add(entry);
                }

                // Upsert always reports true as the flag, even when the replaced entry was
                // identical.
                return (true, entry);
            },
            cancellationToken);
    }

    public Task<bool> DeleteAsync(string externalId, CancellationToken cancellationToken)
        => _file.UpdateAsync(
            items =>
            {
                // The id is trimmed just as on upsert, and every entry with a matching id is
                // removed, not only the first.
                var removed = items.RemoveAll(item => IsSameId(item, externalId?.Trim())) > 0;
                return (removed, removed);
            },
            cancellationToken);

    private static bool IsSameId(ContactDirectoryEntryResponse item, string? externalId)
        => string.Equals(item.ExternalId, externalId, StringComparison.OrdinalIgnoreCase);
}
