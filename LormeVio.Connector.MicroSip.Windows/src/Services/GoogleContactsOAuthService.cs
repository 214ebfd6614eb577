using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Options;
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Google contacts: the sign-in with the settings' GoogleOAuthClientId/-Secret (read-only contacts
/// scope, offline access for a refresh token) and the People API's connections, page by page, as
/// directory entries.
/// </summary>
public sealed class GoogleContactsOAuthService
{
    private readonly ContactsOAuthClient _oauth;
    private readonly string _peopleBaseUrl;

    public GoogleContactsOAuthService(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<GoogleContactsOAuthService> logger)
    {
        var options = ExternalServiceOptions.From(configuration);
        _peopleBaseUrl = options.GooglePeopleBaseUrl.TrimEnd('/');
        // With offline access, prompt=consent makes Google show the consent screen on every
        // sign-in. This lets the sign-in return a refresh token again, not only the first time.
        _oauth = new ContactsOAuthClient("Google", "google-contacts-token.json",
            options.GoogleAccountsBaseUrl.TrimEnd('/') + "/o/oauth2/v2/auth",
            options.GoogleOAuthBaseUrl.TrimEnd('/') + "/token",
            new Dictionary<string, string?>
            {
                ["scope"] = "https://www.googleapis.com/auth/contacts.readonly",
                ["access_type"] = "offline",
                ["prompt"] = "consent"
            },
            httpClientFactory, logger);
    }

    public Task<ConnectorActionResult> AuthorizeAsync(string clientId, string clientSecret, CancellationToken cancellationToken) =>
        _oauth.AuthorizeAsync(clientId, clientSecret, cancellationToken);

    public async Task<ContactDirectoryFetchResult> FetchContactsAsync(string clientId, string clientSecret, int max, CancellationToken cancellationToken)
    {
        var (accessToken, message) = await _oauth.GetAccessTokenAsync(clientId, clientSecret, cancellationToken);
        if (accessToken is null)
        {
            return ContactDirectoryFetchResult.Fail(message);
        }

        var contacts = new List<ContactDirectoryEntryResponse>();
        // The first request sends an empty pageToken, which asks for the first page.
        var pageToken = string.Empty;
        try
        {
            do
            {
                // pageSize is the remaining count, capped at the People API maximum of 1000. For
                // example, max 2500 gives pages of 1000, 1000 and 500.
                using var page = await _oauth.GetJsonAsync(
                    $"{_peopleBaseUrl}/v1/people/me/connections?personFields=names,phoneNumbers,emailAddresses,organizations" +
                    $"&pageSize={Math.Min(max - contacts.Count, 1000)}&pageToken={Uri.EscapeDataString(pageToken)}",
                    accessToken, cancellationToken);
                // Take keeps the total at max even if a page returns more entries than were
                // requested.
                foreach (var person in ContactsOAuthClient.Items(page.RootElement, "connections").Take(max - contacts.Count))
                {
                    // The first number not typed "mobile" fills the main slot and the first
                    // "mobile" number fills the mobile slot. A contact with only a mobile number
                    // therefore has an empty main slot.
                    var phones = ContactsOAuthClient.Items(person, "phoneNumbers").ToList();
                    contacts.Add(ContactsOAuthClient.Contact(
                        ContactsOAuthClient.Text(ContactsOAuthClient.Items(person, "names").FirstOrDefault(), "displayName"),
                        ContactsOAuthClient.Text(phones.FirstOrDefault(p => ContactsOAuthClient.Text(p, "type") != "mobile"), "value"),
                        ContactsOAuthClient.Text(phones.FirstOrDefault(p => ContactsOAuthClient.Text(p, "type") == "mobile"), "value"),
                        ContactsOAuthClient.Text(ContactsOAuthClient.Items(person, "emailAddresses").FirstOrDefault(), "value"),
                        ContactsOAuthClient.Text(ContactsOAuthClient.Items(person, "organizations").FirstOrDefault(), "name"),
                        ContactsOAuthClient.Text(person, "resourceName"),
                        ContactDirectorySourceModes.Google));
                }

                pageToken = ContactsOAuthClient.Text(page.RootElement, "nextPageToken");
            }
            while (pageToken.Length > 0 && contacts.Count < max);
        }
        catch (HttpRequestException exception)
        {
            return ContactDirectoryFetchResult.Fail($"Google-Kontakte konnten nicht geladen werden: {exception.Message}");
        }

        return ContactDirectoryFetchResult.Ok($"{contacts.Count} Google-Kontakte geladen.", contacts);
    }
}
