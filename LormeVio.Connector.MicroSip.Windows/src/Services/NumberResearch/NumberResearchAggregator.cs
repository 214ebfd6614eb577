/*
 * Builds a research result for a phone number by decomposing it, running the local prefix search
 * and then the web provider search, and adding directory deeplinks. Failures of the two searches
 * are logged and softened so that a result is still returned. Cancellation, as well as errors from
 * decomposition or deeplink building, propagate to the caller.
 */
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

public sealed class NumberResearchAggregator
{
    private readonly PhoneNumberDecomposer _decomposer;
    private readonly LocalDirectoryFuzzySearch _localFuzzy;
    private readonly INumberResearchProvider _webProvider;
    private readonly DirectoryDeeplinkBuilder _deeplinkBuilder;
    private readonly ILogger<NumberResearchAggregator> _logger;

    public NumberResearchAggregator(
        PhoneNumberDecomposer decomposer,
        LocalDirectoryFuzzySearch localFuzzy,
        INumberResearchProvider webProvider,
        DirectoryDeeplinkBuilder deeplinkBuilder,
        ILogger<NumberResearchAggregator> logger)
    {
        _decomposer = decomposer;
        _localFuzzy = localFuzzy;
        _webProvider = webProvider;
        _deeplinkBuilder = deeplinkBuilder;
        _logger = logger;
    }

    public async Task<NumberResearchResult> ResearchAsync(string phoneNumber, CancellationToken cancellationToken)
    {
        var decomposition = await _decomposer.DecomposeAsync(phoneNumber, cancellationToken);

        // Stays empty if the local search throws, so the result then carries no regional hints.
        IReadOnlyList<RegionalContactHint> regional = Array.Empty<RegionalContactHint>();
        try
        {
            regional = await _localFuzzy.FindAsync(decomposition, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general handler below can log and swallow it.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Lokale Fuzzy-Suche für {Phone} fehlgeschlagen.", phoneNumber);
        }

        WebResearchResponse webResponse;
        try
        {
            webResponse = await _webProvider.SearchAsync(decomposition, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Web-Suche für {Phone} fehlgeschlagen.", phoneNumber);
            // Stands in for the failed search, keeping the provider name, reporting the innermost
            // exception message as status and listing no hits.
            webResponse = new WebResearchResponse(
                _webProvider.Name,
                $"Web-Suche fehlgeschlagen: {ex.GetBaseException().Message}",
                Array.Empty<WebResearchHit>());
        }

        // RetrievedAt is stamped in UTC when the result is assembled, after both searches have
        // finished.
        return new NumberResearchResult(
            RetrievedAt: DateTimeOffset.UtcNow,
            Query: phoneNumber,
            Decomposition: decomposition,
            RegionalHints: regional,
            WebHits: webResponse.Hits,
            WebProvider: webResponse.Provider,
            WebStatus: webResponse.Status,
            DirectoryDeeplinks: _deeplinkBuilder.Build(decomposition));
    }
}
