using LormeVio.Contracts.Contacts;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Speichert die vom Portal abgerufenen Kontakte lokal auf der Festplatte,
/// damit LormeVio Connector unabhaengig von MicroSip aus einer lokalen Quelle suchen kann.
/// </summary>
public interface ILocalContactDirectoryStore
{
    /// <summary>
    /// Location of the local contact file.
    /// </summary>
    string FilePath { get; }

    Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> GetAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Callers should use the returned collection as the stored state rather than their input.
    /// </summary>
    Task<IReadOnlyCollection<ContactDirectoryEntryResponse>> SaveAsync(IReadOnlyCollection<ContactDirectoryEntryResponse> contacts, CancellationToken cancellationToken);
}
