/*
 * Immutable result of one web search: provider name, status text and hits.
 */
using System.Collections.Generic;

namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

public sealed record WebResearchResponse(
    string Provider,
    string Status,
    IReadOnlyList<WebResearchHit> Hits);
