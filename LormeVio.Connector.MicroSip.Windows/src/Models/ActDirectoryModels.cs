/*
 * Result shapes for three CRM lookups: directory list items, groups and history types. Each fetch
 * result pairs a success flag and a message with its collection and optional metadata. Its Ok and
 * Fail factories set that flag, so callers read Success rather than inspecting the collection, and
 * a failure carries only a message and metadata.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// One contact or company of a CRM list. PrimaryNumber is the first of PhoneNumbers; a contact's
/// LinkedCompanyId names its company record. These are also the PowerShell bridge's JSON items.
/// </summary>
public sealed record ActDirectoryListItem(
    string EntityType,
    string Name,
    string? CompanyName,
    string? PrimaryNumber,
    IReadOnlyCollection<string> PhoneNumbers,
    string? Email,
    string? Info,
    string? ExternalId,
    string? LinkedCompanyId,
    bool Starred);

/// <summary>
/// Items is never null when built through Ok or Fail.
/// </summary>
public sealed record ActDirectoryListFetchResult(
    bool Success,
    string Message,
    IReadOnlyCollection<ActDirectoryListItem> Items,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    /// <summary>
    /// Ok passes the collection through as given, so an empty list still counts as success; only
    /// Fail supplies the empty array itself.
    /// </summary>
    public static ActDirectoryListFetchResult Ok(
        string message,
        IReadOnlyCollection<ActDirectoryListItem> items,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(true, message, items, metadata);

    /// <summary>
    /// Array.Empty returns one cached empty array per element type, so repeated failures allocate
    /// no new collections.
    /// </summary>
    public static ActDirectoryListFetchResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(false, message, Array.Empty<ActDirectoryListItem>(), metadata);
}

public sealed record ActGroupOption(string Id, string Name, string? Description);

/// <summary>
/// Same Ok/Fail shape as the directory list result; a group's Id is a string, unlike the numeric
/// history type Id.
/// </summary>
public sealed record ActGroupListFetchResult(
    bool Success,
    string Message,
    IReadOnlyCollection<ActGroupOption> Groups,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public static ActGroupListFetchResult Ok(
        string message,
        IReadOnlyCollection<ActGroupOption> groups,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(true, message, groups, metadata);

    public static ActGroupListFetchResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(false, message, Array.Empty<ActGroupOption>(), metadata);
}

/// <summary>
/// Id is an int, the same type as the ActHistoryTypeId options that seed the settings.
/// </summary>
public sealed record ActHistoryTypeOption(int Id, string Name, string? Description, bool IsCallHistory);

/// <summary>
/// Fail gives HistoryTypes an empty array, as the other two results do for their collections.
/// </summary>
public sealed record ActHistoryTypeFetchResult(
    bool Success,
    string Message,
    IReadOnlyCollection<ActHistoryTypeOption> HistoryTypes,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public static ActHistoryTypeFetchResult Ok(
        string message,
        IReadOnlyCollection<ActHistoryTypeOption> historyTypes,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(true, message, historyTypes, metadata);

    public static ActHistoryTypeFetchResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null)
        => new(false, message, Array.Empty<ActHistoryTypeOption>(), metadata);
}
