using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Lokale Kopie des zuletzt abgerufenen Kontaktverzeichnisses (local-contacts.json). Ein Speichern
/// ersetzt den ganzen Bestand.
/// </summary>
public sealed class LocalContactDirectoryStore(
    ILogger<LocalContactDirectoryStore> logger,
    string? filePath = null) : ILocalContactDirectoryStore
{
    private readonly LocalJsonListFile<ContactDirectoryEntryResponse> _file = new(
        string.IsNullOrWhiteSpace(filePath) ? ConnectorStoragePaths.ResolveLocalContactsFilePath() : filePath,
        logger);

    public string FilePath => _file.FilePath;

    public async Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> GetAsync(CancellationToken cancellationToken)
        => await _file.ReadAsync(cancellationToken);

    public Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> SaveAsync(
        IReadOnlyCollection<ContactDirectoryEntryResponse> contacts,
        CancellationToken cancellationToken)
        => _file.UpdateAsync<IReadOnlyCollection<ContactDirectoryEntryResponse>>(
            items =>
            {
                items.Clear();
                items.AddRange(contacts);
                // The stored list is a copy, so later changes to the caller's collection do not
                // reach the store.
                return (true, items);
            },
            cancellationToken);
}
