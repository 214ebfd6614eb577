/*
 * Signs a user in to Microsoft through a shared OAuth helper and pages through Microsoft Graph's
 * /me/contacts. Each contact becomes a directory entry tagged with the Outlook source mode, up to
 * a caller-given maximum.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Options;
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Microsoft (Outlook) contacts: the sign-in as a public client with the settings'
/// MicrosoftOAuthClientId (no secret; PKCE, Contacts.Read with offline access) and Microsoft
/// Graph's contacts of the signed-in user, following its next links, as directory entries.
/// </summary>
public sealed class MicrosoftContactsOAuthService
{
    private readonly ContactsOAuthClient _oauth;
    private readonly string _graphBaseUrl;

    public MicrosoftContactsOAuthService(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<MicrosoftContactsOAuthService> logger)
    {
        var options = ExternalServiceOptions.From(configuration);
        // The authorize and token endpoints sit under the common tenant of the v2.0 endpoint,
        // joined to the configured login base URL.
        var login = options.MicrosoftLoginBaseUrl.TrimEnd('/') + "/common/oauth2/v2.0";
        _graphBaseUrl = options.MicrosoftGraphBaseUrl.TrimEnd('/');
        // The helper gets the provider label, a token file name, both endpoints and the scope.
        // offline_access is the scope that lets Microsoft issue a refresh token.
        _oauth = new ContactsOAuthClient("Microsoft", "microsoft-contacts-token.json", login + "/authorize", login + "/token",
            new Dictionary<string, string?> { ["scope"] = "offline_access Contacts.Read" },
            httpClientFactory, logger);
    }

    public Task<ConnectorActionResult> AuthorizeAsync(string clientId, CancellationToken cancellationToken) =>
        _oauth.AuthorizeAsync(clientId, null, cancellationToken);

    public async Task<ContactDirectoryFetchResult> FetchContactsAsync(string clientId, int max, CancellationToken cancellationToken)
    {
        var (accessToken, message) = await _oauth.GetAccessTokenAsync(clientId, null, cancellationToken);
        if (accessToken is null)
        {
            return ContactDirectoryFetchResult.Fail(message);
        }

        var contacts = new List<ContactDirectoryEntryResponse>();
        // $top asks Graph for at most 1000 items per page (fewer when max is smaller), and $select
        // limits each item to the fields read below. With a max of 0 or less the loop never runs
        // and no request is sent.
        var url = $"{_graphBaseUrl}/v1.0/me/contacts?$top={Math.Min(max, 1000)}" +
                  "&$select=id,displayName,companyName,businessPhones,homePhones,mobilePhone,emailAddresses";
        try
        {
            // The loop stops when no next link remains or max is reached. For example, max 2500
            // reads two full pages of 1000 and then takes 500 from the third.
            while (url.Length > 0 && contacts.Count < max)
            {
                using var page = await _oauth.GetJsonAsync(url, accessToken, cancellationToken);
                foreach (var item in ContactsOAuthClient.Items(page.RootElement, "value").Take(max - contacts.Count))
                {
                    // The main number is the first non-blank business phone, else the first
                    // non-blank home phone. The mobile number and the first e-mail address are
                    // kept separately.
                    var phone = ContactsOAuthClient.Items(item, "businessPhones").Concat(ContactsOAuthClient.Items(item, "homePhones"))
                        .Select(p => p.GetString()).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
                    contacts.Add(ContactsOAuthClient.Contact(
                        ContactsOAuthClient.Text(item, "displayName"),
                        phone ?? string.Empty,
                        ContactsOAuthClient.Text(item, "mobilePhone"),
                        ContactsOAuthClient.Text(ContactsOAuthClient.Items(item, "emailAddresses").FirstOrDefault(), "address"),
                        ContactsOAuthClient.Text(item, "companyName"),
                        ContactsOAuthClient.Text(item, "id"),
                        ContactDirectorySourceModes.Outlook));
                }

                // Graph's @odata.nextLink carries the full next-page URL, query included, so it
                // replaces url as is. An empty value ends the loop.
                url = ContactsOAuthClient.Text(page.RootElement, "@odata.nextLink");
            }
        }
        catch (HttpRequestException exception)
        {
            // Only HttpRequestException becomes a failed result here, and contacts read before the
            // failure are dropped.
            return ContactDirectoryFetchResult.Fail($"Microsoft-Kontakte konnten nicht geladen werden: {exception.Message}");
        }

        return ContactDirectoryFetchResult.Ok($"{contacts.Count} Microsoft-Kontakte geladen.", contacts);
    }
}
