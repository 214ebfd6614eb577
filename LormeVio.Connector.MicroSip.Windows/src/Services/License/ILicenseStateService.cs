using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services.License;

/// <summary>
/// License state. StateChanged reports changes to Current.
/// </summary>
public interface ILicenseStateService
{
    LicenseState Current { get; }

    event Action<LicenseState>? StateChanged;

    /// <summary>
    /// Macht einen frischen Portal-Roundtrip und liefert den daraus ermittelten Lizenzzustand.
    /// </summary>
    Task<LicenseState> RefreshAsync(bool forceRefresh, CancellationToken cancellationToken);

    /// <summary>
    /// Bewertet die Lizenz rein anhand des letzten bekannten Zustands (lokaler Cache).
    /// </summary>
    Task<LicenseState> EvaluateOfflineAsync(CancellationToken cancellationToken);
}
