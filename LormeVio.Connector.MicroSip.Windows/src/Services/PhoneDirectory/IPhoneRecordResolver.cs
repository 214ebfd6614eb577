using LormeVio.Connector.MicroSip.Windows.Services.Crm;

namespace LormeVio.Connector.MicroSip.Windows.Services.PhoneDirectory;

/// <summary>
/// Findet zur anrufenden/angerufenen Nummer den zugehörigen Datensatz
/// in jeder vorhandenen Quelle — getrennt nach Portal, ACT lokal und ACTweb.
/// </summary>
public interface IPhoneRecordResolver
{
    /// <summary>
    /// Each source is resolved separately, so callers can query only the ones they need.
    /// </summary>
    Task<CrmPhoneLookupResult> ResolvePortalAsync(string phoneNumber, CancellationToken cancellationToken);
    Task<CrmPhoneLookupResult> ResolveActLocalAsync(string phoneNumber, CancellationToken cancellationToken);
    Task<CrmPhoneLookupResult> ResolveActWebAsync(string phoneNumber, CancellationToken cancellationToken);
}
