/*
 * Runs a Google Custom Search for a phone number and returns the hits with a short status text.
 * When the search credentials are not configured, it returns a skip notice instead.
 */
using System.Net.Http.Json;
using LormeVio.Connector.MicroSip.Windows.Options;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;

namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

/// <summary>
/// Web research through Google Custom Search (JSON API) for the number in international form, with
/// the settings' NumberResearchApiKey and NumberResearchSearchEngineId. Without both, no search is
/// made and the status says why; a failure status of the API becomes the status text.
/// </summary>
public sealed class GoogleCustomSearchProvider(
    HttpClient httpClient,
    IConnectorSettingsStore settingsStore,
    IConfiguration configuration) : INumberResearchProvider
{
    public string Name => "google";

    public async Task<WebResearchResponse> SearchAsync(NumberDecomposition decomposition, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(settings.NumberResearchApiKey) || string.IsNullOrWhiteSpace(settings.NumberResearchSearchEngineId))
        {
            // Both the API key and the engine ID are required. If either is missing, an empty hit
            // list comes back and no request is made.
            return new WebResearchResponse(Name, "Übersprungen: Google-API-Key oder Suchmaschinen-ID ist nicht konfiguriert.", []);
        }

        // AddQueryString escapes each value, so a leading + in the number is sent as %2B rather
        // than being read as a space. The query uses the normalized number, or the raw input when
        // that is blank.
        var url = QueryHelpers.AddQueryString(
            ExternalServiceOptions.From(configuration).GoogleSearchBaseUrl.TrimEnd('/') + "/customsearch/v1",
            new Dictionary<string, string?>
            {
                ["key"] = settings.NumberResearchApiKey,
                ["cx"] = settings.NumberResearchSearchEngineId,
                ["q"] = string.IsNullOrWhiteSpace(decomposition.Normalized) ? decomposition.Input : decomposition.Normalized
            });
        using var response = await httpClient.GetAsync(url, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A failed API call is reported in the status with its HTTP code instead of throwing.
            return new WebResearchResponse(Name, $"Google-Suche antwortete mit HTTP {(int)response.StatusCode}.", []);
        }

        // ReadFromJsonAsync uses web defaults, so Google's lower-case items, title, snippet, link
        // and displayLink bind to the records below. Missing items give no hits, and missing
        // fields become empty strings.
        var answer = await response.Content.ReadFromJsonAsync<SearchAnswer>(cancellationToken);
        var hits = (answer?.Items ?? [])
            .Select(item => new WebResearchHit(item.Title ?? string.Empty, item.Snippet ?? string.Empty, item.Link ?? string.Empty, item.DisplayLink ?? string.Empty))
            .ToList();
        return new WebResearchResponse(Name, hits.Count == 0 ? "Keine Treffer." : $"{hits.Count} Treffer.", hits);
    }

    /// <summary>
    /// Only the fields read above are declared, and the rest of the answer is ignored.
    /// </summary>
    private sealed record SearchAnswer(IReadOnlyList<SearchItem>? Items);

    private sealed record SearchItem(string? Title, string? Snippet, string? Link, string? DisplayLink);
}
