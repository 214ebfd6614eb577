using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services.Crm;

namespace LormeVio.Connector.MicroSip.Windows.Services.PhoneDirectory;

/// <summary>
/// Looks the number up in the portal's contact directory, the local CRM (SDK) and the CRM's web API.
/// Success means a record was found; the match fields then name the best one, otherwise Message
/// says why none was.
/// </summary>
public sealed class PhoneRecordResolver(
    IPortalEventPublisher portalEventPublisher,
    IActFrameworkDirectoryClient actFrameworkDirectoryClient,
    IActWebApiDirectoryClient actWebApiDirectoryClient) : IPhoneRecordResolver
{
    public async Task<CrmPhoneLookupResult> ResolvePortalAsync(string phoneNumber, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return new CrmPhoneLookupResult(false, "Portal-Lookup benötigt eine Rufnummer.");
        }

        var result = await portalEventPublisher.FetchContactDirectoryAsync(
            new ContactDirectoryFetchRequest { Query = phoneNumber.Trim(), Take = 1 },
            cancellationToken);
        if (!result.Success)
        {
            return new CrmPhoneLookupResult(false, result.Message);
        }

        return result.Contacts.FirstOrDefault() is { } contact
            ? new CrmPhoneLookupResult(true, $"Portal-Kontakt {contact.Name} gefunden.", "contact",
                string.IsNullOrWhiteSpace(contact.ExternalId) ? contact.Id?.ToString() : contact.ExternalId, contact.Name)
            : new CrmPhoneLookupResult(false, $"Kein Portal-Kontakt für {phoneNumber.Trim()} gefunden.");
    }

    public async Task<CrmPhoneLookupResult> ResolveActLocalAsync(string phoneNumber, CancellationToken cancellationToken)
        => ToLookup(await actFrameworkDirectoryClient.LookupIncomingCallMatchAsync(phoneNumber, cancellationToken));

    public async Task<CrmPhoneLookupResult> ResolveActWebAsync(string phoneNumber, CancellationToken cancellationToken)
        => ToLookup(await actWebApiDirectoryClient.SearchContactsByPhoneAsync(phoneNumber, cancellationToken));

    /// <summary>The lists come best match first.</summary>
    private static CrmPhoneLookupResult ToLookup(ActDirectoryListFetchResult result)
        => result.Success && result.Items.FirstOrDefault() is { } item
            ? new CrmPhoneLookupResult(true, result.Message, item.EntityType, item.ExternalId, item.Name, item.CompanyName)
            : new CrmPhoneLookupResult(false, result.Message);
}
