/*
 * Immutable records that carry the result of researching one phone number: its parts, regional
 * contact hints, web search hits and directory links, gathered into one snapshot.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// The last two lists default to null rather than to empty lists, so readers must check both for
/// null before iterating.
/// </summary>
public sealed record UnknownNumberResearchSnapshot(
    string Query,
    string CountryDialPrefix,
    string CountryIso,
    string CountryName,
    string AreaCode,
    string RegionName,
    string SubscriberNumber,
    bool IsMobile,
    string LineType,
    IReadOnlyList<UnknownNumberContactHint> RegionalHints,
    IReadOnlyList<UnknownNumberWebHit> WebHits,
    string WebProvider,
    string WebStatus,
    DateTimeOffset RetrievedAt,
    IReadOnlyList<UnknownNumberDirectoryDeeplink>? DirectoryDeeplinks = null,
    IReadOnlyList<UnknownNumberInternalLookup>? InternalLookups = null);

/// <summary>
/// As a record, a hint compares by value over all six fields, so two hints with identical text
/// count as equal.
/// </summary>
public sealed record UnknownNumberContactHint(
    string Name,
    string MatchedPhone,
    string CompanyName,
    string Email,
    string ExternalId,
    string Reason);

public sealed record UnknownNumberWebHit(
    string Title,
    string Snippet,
    string Url,
    string DisplayUrl);

public sealed record UnknownNumberDirectoryDeeplink(
    string Provider,
    string Label,
    string Url,
    string CountryIso);
