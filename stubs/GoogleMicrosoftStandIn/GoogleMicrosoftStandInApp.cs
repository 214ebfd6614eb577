// Stand-in for Google's and Microsoft's sign-in services (OAuth authorization code with PKCE),
// their contact APIs (People API connections, Graph me/contacts) and Google Custom Search: a small
// ASP.NET Core app on 127.0.0.1 that answers from a data file. The authorize endpoints send the
// browser straight back to the loopback redirect with a one-time code; the token endpoints trade
// that code (or a refresh token) for tokens of the client registered in the data file; the
// contact endpoints answer the bearer of such a token, in pages of at most "pageSize"; the search
// answers the entries whose number the query names.
// Command line: --port N (default 7003), --data-file (standin-data.json beside the program).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace LormeVio.Stubs.GoogleMicrosoftStandIn;

public sealed record StandInClient(string ClientId, string? ClientSecret, List<JsonElement> Contacts);

public sealed record SearchEntry(string Number, string Title, string Snippet, string Link, string DisplayLink);

public sealed record SearchData(string ApiKey, string EngineId, List<SearchEntry> Results);

public sealed record StandInData(int PageSize, StandInClient Google, StandInClient Microsoft, SearchData Search);

public static class GoogleMicrosoftStandInApp
{
    private sealed record IssuedCode(string Provider, string ClientId, string RedirectUri, string? CodeChallenge);

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        builder.WebHost.UseUrls($"http://127.0.0.1:{config["port"] ?? "7003"}");
        var data = JsonSerializer.Deserialize<StandInData>(
            File.ReadAllText(config["data-file"] ?? Path.Combine(AppContext.BaseDirectory, "standin-data.json")), JsonSerializerOptions.Web)!;
        var codes = new ConcurrentDictionary<string, IssuedCode>();
        var accessTokens = new ConcurrentDictionary<string, string>();
        var refreshTokens = new ConcurrentDictionary<string, (string Provider, string ClientId)>();
        var app = builder.Build();

        StandInClient Client(string provider) => provider == "google" ? data.Google : data.Microsoft;

        IResult Authorize(string provider, HttpRequest request)
        {
            var query = request.Query;
            if (query["client_id"] != Client(provider).ClientId)
            {
                return Results.BadRequest(new { error = "invalid_client", error_description = "Unbekannte Client-ID." });
            }

            // Any absolute loopback redirect_uri is accepted, with no list of registered URIs;
            // Google and Microsoft accept only redirect URIs registered for the client.
            if (!Uri.TryCreate(query["redirect_uri"], UriKind.Absolute, out var callback) || !callback.IsLoopback)
            {
                return Results.BadRequest(new { error = "invalid_request", error_description = "redirect_uri muss auf 127.0.0.1 zeigen." });
            }

            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            codes[code] = new IssuedCode(provider, query["client_id"]!, query["redirect_uri"]!, query["code_challenge"]);
            return Results.Redirect(QueryHelpers.AddQueryString(query["redirect_uri"]!,
                new Dictionary<string, string?> { ["code"] = code, ["state"] = query["state"] }));
        }

        async Task<IResult> Token(string provider, HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            var client = Client(provider);
            if (form["client_id"] != client.ClientId || (client.ClientSecret is not null && form["client_secret"] != client.ClientSecret))
            {
                return Results.Json(new { error = "invalid_client", error_description = "Client-ID oder Secret ist falsch." }, statusCode: 401);
            }

            // The challenge is always checked as SHA-256 and code_challenge_method is never read,
            // so a client that uses PKCE's plain method fails here, though PKCE also allows that
            // method.
            var granted = form["grant_type"].ToString() switch
            {
                "authorization_code" => codes.TryRemove(form["code"].ToString(), out var issued)
                    && issued.Provider == provider && issued.ClientId == client.ClientId && issued.RedirectUri == form["redirect_uri"]
                    && (issued.CodeChallenge is null || issued.CodeChallenge == WebEncoders.Base64UrlEncode(
                        SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))),
                "refresh_token" => refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var owner)
                    && owner == (provider, client.ClientId),
                _ => false
            };
            if (!granted)
            {
                return Results.BadRequest(new { error = "invalid_grant", error_description = "Code oder Refresh-Token ist ungültig." });
            }

            // Tokens issued here stay valid while the process runs, whatever expires_in says;
            // Google and Microsoft reject an access token once its lifetime has passed.
            var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            accessTokens[accessToken] = provider;
            refreshTokens[refreshToken] = (provider, client.ClientId);
            return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = 3600, refresh_token = refreshToken });
        }

        // The page of the provider's contacts for the bearer of one of its access tokens.
        IResult? Page(string provider, HttpRequest request, int skip, int? wanted, out List<JsonElement> page, out int? next)
        {
            var contacts = Client(provider).Contacts;
            var take = Math.Min(wanted is > 0 ? wanted.Value : data.PageSize, data.PageSize);
            page = contacts.Skip(skip).Take(take).ToList();
            next = skip + take < contacts.Count ? skip + take : null;
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ") && accessTokens.TryGetValue(header[7..], out var owner) && owner == provider
                ? null
                : Results.Json(new { error = new { code = 401, message = "Zugriffstoken fehlt oder ist ungültig." } }, statusCode: 401);
        }

        app.MapGet("/o/oauth2/v2/auth", (HttpRequest request) => Authorize("google", request));
        app.MapPost("/token", (HttpRequest request) => Token("google", request));
        app.MapGet("/v1/people/me/connections", (HttpRequest request, int? pageSize, string? pageToken) =>
            Page("google", request, int.TryParse(pageToken, out var skip) ? skip : 0, pageSize, out var page, out var next)
            ?? Results.Json(new { connections = page, nextPageToken = next?.ToString() }));

        app.MapGet("/common/oauth2/v2.0/authorize", (HttpRequest request) => Authorize("microsoft", request));
        app.MapPost("/common/oauth2/v2.0/token", (HttpRequest request) => Token("microsoft", request));
        app.MapGet("/v1.0/me/contacts", (HttpRequest request) =>
        {
            var top = int.TryParse(request.Query["$top"], out var t) ? t : (int?)null;
            return Page("microsoft", request, int.TryParse(request.Query["$skip"], out var skip) ? skip : 0, top, out var page, out var next)
                ?? Results.Json(new Dictionary<string, object?>
                {
                    ["value"] = page,
                    ["@odata.nextLink"] = next is null ? null : $"{request.Scheme}://{request.Host}{request.Path}?$top={top}&$skip={next}"
                });
        });

        // This search looks only at the data file's entries whose number digits occur within the
        // query's digits, and sends an empty items list when none match; Google's Custom Search
        // searches the web and leaves items out when nothing is found.
        app.MapGet("/customsearch/v1", (string? key, string? cx, string? q) =>
        {
            if (key != data.Search.ApiKey || cx != data.Search.EngineId)
            {
                return Results.Json(new { error = new { code = 400, message = "API key not valid or unknown search engine (cx)." } }, statusCode: 400);
            }

            var digits = new string((q ?? string.Empty).Where(char.IsDigit).ToArray());
            var items = data.Search.Results
                .Where(r => digits.Length > 0 && digits.Contains(new string(r.Number.Where(char.IsDigit).ToArray())))
                .Select(r => new { r.Title, r.Snippet, r.Link, r.DisplayLink })
                .ToList();
            return Results.Json(new { items });
        });

        return app;
    }
}
