/*
 * Talks to the CRM's web API to list and search contacts, companies and groups and to create
 * contacts and call histories. Every public method reads the stored settings (or takes them) and
 * calls the private SendAsync, which calls the static SendAsync. That method signs in afresh with
 * SignInAsync, sends one bearer-authorised request and deserializes the JSON reply. Network, HTTP
 * and JSON failures come back as a null Data with a German message, and the public methods turn
 * that into a Fail result; the phone search is the exception, since it tolerates a failed company
 * list. Every success result's metadata carries contactSourceEffective "act-web".
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Utilities;
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Client of the CRM's web API at ActWebApiBaseUrl. Each call signs in first: GET /authorize with
/// HTTP Basic (ActWebApiUsername, ActWebApiPassword) and the Act-Database-Name header
/// (ActWebApiDatabase) answers a bearer token, which the /api requests carry. Lists take $top and
/// $search (free text, or a phone number).
/// </summary>
public sealed class ActWebApiDirectoryClient(
    HttpClient httpClient,
    IConnectorSettingsStore settingsStore,
    ILogger<ActWebApiDirectoryClient> logger) : IActWebApiDirectoryClient
{
    /// <summary>
    /// Web defaults match property names case-insensitively and write camelCase, so the private
    /// records bind to replies and serialize into request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public async Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken)
        => await TestConnectionAsync(await settingsStore.GetAsync(cancellationToken), cancellationToken);

    /// <summary>
    /// Takes settings directly so a caller can test values other than the stored ones. The $top=1
    /// list keeps the probe to one contact, and success needs both sign-in and the list read to
    /// work.
    /// </summary>
    public async Task<ConnectorActionResult> TestConnectionAsync(ConnectorSettings settings, CancellationToken cancellationToken)
    {
        var reply = await GetAsync<ActWebContact[]>(settings, "/api/contacts?$top=1", cancellationToken);
        return reply.Data is null
            ? ConnectorActionResult.Fail(reply.Message, Metadata())
            : ConnectorActionResult.Ok($"ACT! Web API verbunden (Datenbank {settings.ActWebApiDatabase}).", Metadata());
    }

    public async Task<ContactDirectoryFetchResult> FetchContactDirectoryAsync(ContactDirectoryFetchRequest request, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // Query and Take pass through ListPath, so a blank or "*" query lists without $search and
        // Take is clamped to 1..1000.
        var reply = await GetAsync<ActWebContact[]>(settings, ListPath("/api/contacts", request.Query, request.Take), cancellationToken);
        if (reply.Data is null)
        {
            return ContactDirectoryFetchResult.Fail(reply.Message, Metadata());
        }

        // Contacts with neither a business nor a mobile number are dropped. Number is the first
        // distinct trimmed number, business before mobile, while Phone and Mobile keep the raw
        // values. Example: business " 030 1 " and mobile "030 1" give Numbers ["030 1"].
        var contacts = reply.Data
            .Select(contact => (Contact: contact, Numbers: Numbers(contact.BusinessPhone, contact.MobilePhone)))
            .Where(item => item.Numbers.Length > 0)
            .Select(item => new ContactDirectoryEntryResponse(
                Name: Name(item.Contact),
                Number: item.Numbers[0],
                Phone: item.Contact.BusinessPhone ?? string.Empty,
                Mobile: item.Contact.MobilePhone ?? string.Empty,
                Email: item.Contact.EmailAddress ?? string.Empty,
                Info: string.IsNullOrWhiteSpace(item.Contact.Company) ? "ACT! Web" : $"{item.Contact.Company} | ACT! Web",
                ExternalId: item.Contact.Id ?? string.Empty,
                RecordUrl: UrlBuilderHelper.BuildActWebContactDeepLink(settings.ActWebApiBaseUrl, item.Contact.Id) ?? string.Empty,
                Starred: false))
            .ToArray();
        return ContactDirectoryFetchResult.Ok($"ACT! Web Kontakte geladen ({contacts.Length} Kontakte).", contacts, Metadata());
    }

    public async Task<ActDirectoryListFetchResult> FetchDetailedContactListAsync(ContactDirectoryFetchRequest request, CancellationToken cancellationToken)
    {
        var reply = await GetAsync<ActWebContact[]>(await settingsStore.GetAsync(cancellationToken),
            ListPath("/api/contacts", request.Query, request.Take), cancellationToken);
        return reply.Data is null
            ? ActDirectoryListFetchResult.Fail(reply.Message, Metadata())
            : ListResult("ACT! Web Kontaktliste geladen", reply.Data.Select(ToItem).ToArray());
    }

    public async Task<ActDirectoryListFetchResult> FetchDetailedCompanyListAsync(ContactDirectoryFetchRequest request, CancellationToken cancellationToken)
    {
        var reply = await GetAsync<ActWebCompany[]>(await settingsStore.GetAsync(cancellationToken),
            ListPath("/api/companies", request.Query, request.Take), cancellationToken);
        return reply.Data is null
            ? ActDirectoryListFetchResult.Fail(reply.Message, Metadata())
            : ListResult("ACT! Web Firmenliste geladen", reply.Data.Select(ToItem).ToArray());
    }

    /// <summary>Contacts first, then companies, as the framework lookup orders its matches.</summary>
    public async Task<ActDirectoryListFetchResult> SearchContactsByPhoneAsync(string phoneNumber, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return ActDirectoryListFetchResult.Fail("ACT! Web-Suche benötigt eine Rufnummer.");
        }

        var settings = await settingsStore.GetAsync(cancellationToken);
        // The phone number goes in as free-text $search, capped at 25 matches per list. A failed
        // contact search fails the whole lookup.
        var contacts = await GetAsync<ActWebContact[]>(settings, ListPath("/api/contacts", phoneNumber, 25), cancellationToken);
        if (contacts.Data is null)
        {
            return ActDirectoryListFetchResult.Fail(contacts.Message, Metadata());
        }

        var companies = await GetAsync<ActWebCompany[]>(settings, ListPath("/api/companies", phoneNumber, 25), cancellationToken);
        // A failed company search counts as no companies, so contact matches still come back.
        var items = contacts.Data.Select(ToItem).Concat((companies.Data ?? []).Select(ToItem)).ToArray();
        var metadata = Metadata();
        // Metadata() returns a fresh dictionary per call, so adding lookup keys here touches no
        // other result.
        metadata["lookupPhoneNumber"] = phoneNumber.Trim();
        metadata["matchCount"] = items.Length.ToString();
        // No match is still an Ok result; only the message differs.
        return ActDirectoryListFetchResult.Ok(
            items.Length > 0
                ? $"ACT! Web-Treffer für {phoneNumber.Trim()} gefunden ({items.Length} Treffer)."
                : $"Kein passender ACT! Web-Treffer für {phoneNumber.Trim()} gefunden.",
            items,
            metadata);
    }

    public async Task<ActGroupListFetchResult> FetchGroupListAsync(string? query, int take, CancellationToken cancellationToken)
    {
        var reply = await GetAsync<ActWebGroup[]>(await settingsStore.GetAsync(cancellationToken),
            ListPath("/api/groups", query, take), cancellationToken);
        if (reply.Data is null)
        {
            return ActGroupListFetchResult.Fail(reply.Message, Metadata());
        }

        // Groups without an id are skipped, and a missing name falls back to the id, so every
        // option has a non-blank id and a label.
        var groups = reply.Data
            .Where(group => !string.IsNullOrWhiteSpace(group.Id))
            .Select(group => new ActGroupOption(group.Id!, group.Name ?? group.Id!, group.Description))
            .ToArray();
        return ActGroupListFetchResult.Ok($"ACT! Web Gruppen geladen ({groups.Length} Gruppen).", groups, Metadata());
    }

    public async Task<ActDirectoryListFetchResult> FetchGroupMembersAsync(string groupId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return ActDirectoryListFetchResult.Fail("Gruppen-Mitglieder benötigen eine Gruppen-ID.");
        }

        // The trimmed id is URL-escaped into the path; unlike the list calls, no $top or $search
        // is added.
        var reply = await GetAsync<ActWebContact[]>(await settingsStore.GetAsync(cancellationToken),
            $"/api/groups/{Uri.EscapeDataString(groupId.Trim())}/contacts", cancellationToken);
        return reply.Data is null
            ? ActDirectoryListFetchResult.Fail(reply.Message, Metadata())
            : ListResult("ACT! Web Gruppen-Mitglieder geladen", reply.Data.Select(ToItem).ToArray());
    }

    public async Task<ConnectorActionResult> CreateContactAsync(ActWebContactCreateRequest request, CancellationToken cancellationToken)
    {
        // Only a last name or a company is required. The other fields are optional and are
        // trimmed, with null kept as null.
        if (string.IsNullOrWhiteSpace(request.LastName) && string.IsNullOrWhiteSpace(request.Company))
        {
            return ConnectorActionResult.Fail("Bitte mindestens Nachname oder Firma angeben.");
        }

        var body = new ActWebContact(null, request.FirstName?.Trim(), request.LastName?.Trim(), request.Company?.Trim(), null,
            request.BusinessPhone?.Trim(), request.MobilePhone?.Trim(), request.EmailAddress?.Trim());
        var reply = await SendAsync<ActWebContact>(await settingsStore.GetAsync(cancellationToken), HttpMethod.Post, "/api/contacts", body, cancellationToken);
        // The message names the contact as the API returned it. Created reports Fail when the
        // reply had no data, and adds actWebContactId only when the returned id is non-blank.
        return Created(reply, "actWebContactId", reply.Data?.Id, $"ACT! Web-Kontakt {(reply.Data is null ? string.Empty : Name(reply.Data))} angelegt.");
    }

    public async Task<ConnectorActionResult> CreateCallHistoryAsync(ActWebHistoryCreateRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.ContactId) && string.IsNullOrWhiteSpace(request.CompanyId))
        {
            return ConnectorActionResult.Fail("ACT! Web-Historie benötigt einen Kontakt oder eine Firma.");
        }

        // A blank id gives an empty array rather than a reference with no id, so a history can
        // link to just a contact or just a company.
        static ActWebRecordRef[] Ref(string id) => string.IsNullOrWhiteSpace(id) ? [] : [new ActWebRecordRef(id.Trim())];
        // Null regarding or details become empty strings; start, end and type id are passed on as
        // given.
        var body = new ActWebHistoryBody(request.Regarding ?? string.Empty, request.Details ?? string.Empty, request.StartTime, request.EndTime,
            request.HistoryTypeId, Ref(request.ContactId), Ref(request.CompanyId));
        var reply = await SendAsync<ActWebRecordRef>(await settingsStore.GetAsync(cancellationToken), HttpMethod.Post, "/api/histories", body, cancellationToken);
        return Created(reply, "actWebHistoryId", reply.Data?.Id, "ACT! Web-Historie angelegt.");
    }

    /// <summary>
    /// Signs in with the settings' user, password and database and answers the bearer token, or
    /// null with the reason. The user directory's web provider signs in the same way.
    /// </summary>
    internal static async Task<(string? Token, string Message)> SignInAsync(HttpClient httpClient, ConnectorSettings settings, CancellationToken cancellationToken)
    {
        // The base URL is trimmed and stripped of trailing slashes before "/authorize" is
        // appended, so a trailing slash never doubles. Only an absolute http or https address
        // passes: a null or blank base yields "/authorize", which fails here.
        if (!Uri.TryCreate(settings.ActWebApiBaseUrl?.Trim().TrimEnd('/') + "/authorize", UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return (null, "ACT! Web API-Adresse (ActWebApiBaseUrl) fehlt oder ist ungültig.");
        }

        if (string.IsNullOrWhiteSpace(settings.ActWebApiUsername))
        {
            return (null, "ACT! Web API-Benutzername ist nicht konfiguriert.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // Basic credentials are "user:password" in UTF-8, base64-encoded. Only the user name is
        // trimmed, so spaces in the password count, and a null password leaves the part after the
        // colon empty.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings.ActWebApiUsername.Trim()}:{settings.ActWebApiPassword}")));
        // TryAddWithoutValidation sends the database name without header-value parsing, even when
        // it is blank.
        request.Headers.TryAddWithoutValidation("Act-Database-Name", settings.ActWebApiDatabase?.Trim() ?? string.Empty);
        var reply = await SendRawAsync(httpClient, request, cancellationToken);
        // Any 2xx answer counts. Its body is trimmed of whitespace and then of double quotes, so
        // both a bare token and a JSON string token work: a quoted abc gives abc.
        return reply.Status is >= 200 and < 300
            ? (reply.Body.Trim().Trim('"'), string.Empty)
            : (null, "ACT! Web API-Anmeldung fehlgeschlagen: " + reply.Message);
    }

    /// <summary>Signs in and sends one /api request; Data is null when either step failed.</summary>
    internal static async Task<(T? Data, string Message)> SendAsync<T>(
        HttpClient httpClient, ConnectorSettings settings, HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        where T : class
    {
        // Signing in on every request means each call costs two round trips, and the phone search,
        // which reads two lists, costs four.
        var (token, signInMessage) = await SignInAsync(httpClient, settings, cancellationToken);
        if (token is null)
        {
            return (null, signInMessage);
        }

        // The base URL is non-null here, because sign-in only returns a token after it formed a
        // valid http(s) address.
        using var request = new HttpRequestMessage(method, settings.ActWebApiBaseUrl.Trim().TrimEnd('/') + path)
        {
            Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: SerializerOptions)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var reply = await SendRawAsync(httpClient, request, cancellationToken);
        // A non-2xx reply returns its status message, which includes the API's own "message" field
        // when the body has one.
        if (reply.Status is not (>= 200 and < 300))
        {
            return (null, reply.Message);
        }

        try
        {
            // JSON that cannot be read as T throws JsonException and becomes a null Data. A body
            // of literal null also gives null Data, but with the success message.
            return (JsonSerializer.Deserialize<T>(reply.Body, SerializerOptions), reply.Message);
        }
        catch (JsonException)
        {
            return (null, $"ACT! Web API-Antwort (HTTP {reply.Status}) ist kein gültiges JSON.");
        }
    }

    private Task<(T? Data, string Message)> GetAsync<T>(ConnectorSettings settings, string path, CancellationToken cancellationToken)
        where T : class
        => SendAsync<T>(settings, HttpMethod.Get, path, null, cancellationToken);

    private async Task<(T? Data, string Message)> SendAsync<T>(
        ConnectorSettings settings, HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        where T : class
    {
        // Only failures are logged, at Debug, with the method and the path including its query
        // string.
        var reply = await SendAsync<T>(httpClient, settings, method, path, body, cancellationToken);
        if (reply.Data is null)
        {
            logger.LogDebug("ACT! Web API {Method} {Path}: {Message}", method, path, reply.Message);
        }

        return reply;
    }

    private static async Task<(int? Status, string Body, string Message)> SendRawAsync(
        HttpClient httpClient, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Network errors and timeouts (a TaskCanceledException while the caller's token is not
        // cancelled) become a null status. A cancellation the caller asked for is not caught and
        // propagates.
        try
        {
            // The body is read for every status so that error details can be taken from it;
            // disposing the response afterwards releases it.
            using var response = await httpClient.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var status = (int)response.StatusCode;
            return (status, body, response.IsSuccessStatusCode
                ? $"ACT! Web API antwortete mit HTTP {status}."
                : $"ACT! Web API antwortete mit HTTP {status}{(ReadMessage(body) is { } message ? ": " + message : ".")}");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return (null, string.Empty, "ACT! Web API nicht erreichbar: " + exception.Message);
        }
    }

    private static string? ReadMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Only a top-level object with a string "message" property yields text. Arrays, other
            // values and non-JSON bodies give null, and the status message then ends with a
            // period. Example: 404 with {"message":"Not found"} gives "... HTTP 404: Not found".
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("message", out var message)
                   && message.ValueKind == JsonValueKind.String
                ? message.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>A list path with $top (1..1000) and, unless the query is blank or "*", $search.</summary>
    private static string ListPath(string path, string? query, int take)
    {
        // Example: query " 0171 " with take 5000 gives "/api/contacts?$top=1000&$search=0171".
        // Take 0 gives $top=1, and a "*" query drops $search.
        var search = string.IsNullOrWhiteSpace(query) || query.Trim() == "*" ? string.Empty : "&$search=" + Uri.EscapeDataString(query.Trim());
        return $"{path}?$top={Math.Clamp(take, 1, 1000)}{search}";
    }

    private static ActDirectoryListFetchResult ListResult(string label, ActDirectoryListItem[] items)
        => ActDirectoryListFetchResult.Ok($"{label} ({items.Length} Einträge).", items, Metadata());

    /// <summary>
    /// A success reply with a blank id still counts as created; only the id key is left out of the
    /// metadata.
    /// </summary>
    private static ConnectorActionResult Created<T>((T? Data, string Message) reply, string idKey, string? id, string message)
    {
        if (reply.Data is null)
        {
            return ConnectorActionResult.Fail(reply.Message, Metadata());
        }

        var metadata = Metadata();
        if (!string.IsNullOrWhiteSpace(id))
        {
            metadata[idKey] = id;
        }

        return ConnectorActionResult.Ok(message, metadata);
    }

    /// <summary>
    /// Keys are case-insensitive, so readers may use any casing of contactSourceEffective or of
    /// keys added later.
    /// </summary>
    private static Dictionary<string, string> Metadata()
        => new(StringComparer.OrdinalIgnoreCase) { ["contactSourceEffective"] = "act-web" };

    /// <summary>
    /// Blank values drop out, and the rest are trimmed and deduplicated by exact text in their
    /// original order. A contact with no numbers gives an empty array.
    /// </summary>
    private static string[] Numbers(params string?[] values)
        => values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()).Distinct().ToArray();

    /// <summary>
    /// FullName wins when present. Otherwise the non-blank first and last names are joined,
    /// untrimmed, with one space, and two blank names give an empty string.
    /// </summary>
    private static string Name(ActWebContact contact)
        => !string.IsNullOrWhiteSpace(contact.FullName)
            ? contact.FullName.Trim()
            : string.Join(' ', new[] { contact.FirstName, contact.LastName }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private static ActDirectoryListItem ToItem(ActWebContact contact)
    {
        var numbers = Numbers(contact.BusinessPhone, contact.MobilePhone);
        // The primary number is the first of Numbers, or null when there is none. Blank company,
        // email and company id become null.
        return new ActDirectoryListItem("contact", Name(contact), NullIfBlank(contact.Company), numbers.FirstOrDefault(), numbers,
            NullIfBlank(contact.EmailAddress), "ACT! Web", contact.Id, NullIfBlank(contact.CompanyId), false);
    }

    private static ActDirectoryListItem ToItem(ActWebCompany company)
    {
        var numbers = Numbers(company.Phone);
        // Companies have no email or company id. The name fills both the name and the company
        // field, with an empty string in place of a null name.
        return new ActDirectoryListItem("company", company.Name ?? string.Empty, company.Name, numbers.FirstOrDefault(), numbers,
            null, "ACT! Web", company.Id, null, false);
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Private shapes of the API's contact JSON. Every field is nullable, so a missing property
    /// binds as null instead of failing deserialization.
    /// </summary>
    private sealed record ActWebContact(
        string? Id, string? FirstName, string? LastName, string? Company, string? CompanyId,
        string? BusinessPhone, string? MobilePhone, string? EmailAddress, string? FullName = null);

    private sealed record ActWebCompany(string? Id, string? Name, string? Phone);

    private sealed record ActWebGroup(string? Id, string? Name, string? Description);

    private sealed record ActWebRecordRef(string? Id);

    /// <summary>
    /// Serialized as the create-history body. Contacts and Companies are lists of id references,
    /// empty when no id was given.
    /// </summary>
    private sealed record ActWebHistoryBody(
        string Regarding, string Details, DateTimeOffset StartTime, DateTimeOffset EndTime, string HistoryTypeId,
        ActWebRecordRef[] Contacts, ActWebRecordRef[] Companies);
}
