/*
 * Outcome of a contact directory fetch: a success flag, a message, the contacts and optional
 * metadata. Ok wraps the contacts it is given. Fail always passes an empty array, so a failure
 * built through Fail never has null Contacts.
 */
using LormeVio.Contracts.Contacts;

namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record ContactDirectoryFetchResult(
    bool Success,
    string Message,
    IReadOnlyCollection<ContactDirectoryEntryResponse> Contacts,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public static ContactDirectoryFetchResult Ok(
        string message,
        IReadOnlyCollection<ContactDirectoryEntryResponse> contacts,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(true, message, contacts, metadata);

    public static ContactDirectoryFetchResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(false, message, Array.Empty<ContactDirectoryEntryResponse>(), metadata);
}
