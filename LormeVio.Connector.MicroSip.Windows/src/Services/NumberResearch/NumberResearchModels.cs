/*
 * Immutable records holding what a phone number lookup found (regional contact hints, web search
 * hits and directory deeplinks), gathered with the query into one result.
 */
using System;
using System.Collections.Generic;

namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

public sealed record RegionalContactHint(
    string Name,
    string MatchedPhone,
    string CompanyName,
    string Email,
    string ExternalId,
    string Reason);

public sealed record WebResearchHit(
    string Title,
    string Snippet,
    string Url,
    string DisplayUrl);

public sealed record DirectoryDeeplink(
    string Provider,
    string Label,
    string Url,
    string CountryIso);

/// <summary>
/// Record equality compares the list properties by reference, so two results with the same items in
/// different list instances are not equal.
/// </summary>
public sealed record NumberResearchResult(
    DateTimeOffset RetrievedAt,
    string Query,
    NumberDecomposition Decomposition,
    IReadOnlyList<RegionalContactHint> RegionalHints,
    IReadOnlyList<WebResearchHit> WebHits,
    string WebProvider,
    string WebStatus,
    IReadOnlyList<DirectoryDeeplink> DirectoryDeeplinks);
