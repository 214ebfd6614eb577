namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

/// <summary>
/// Eine Web-Recherche-Quelle für Telefonnummern. Jeder Provider bekommt die
/// zerlegte Nummer und liefert ein Rechercheergebnis zurück.
/// </summary>
public interface INumberResearchProvider
{
    /// <summary>
    /// Provider name, used to tell results from different providers apart.
    /// </summary>
    string Name { get; }

    Task<WebResearchResponse> SearchAsync(NumberDecomposition decomposition, CancellationToken cancellationToken);
}
