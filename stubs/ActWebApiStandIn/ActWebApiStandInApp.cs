// Stand-in for the ACT! web API (the server behind ActWebApiBaseUrl): a small ASP.NET Core app on
// 127.0.0.1 with only the endpoints the connector calls. GET /authorize takes HTTP Basic (user and
// password of a user in the data) and the Act-Database-Name header (the data's database) and answers
// a bearer token; every /api route needs one. Lists take $top and $search: text is looked for in
// names, company and e-mail, and a number is matched by its digits (equal, or one ending with the
// other, at least 7 digits). New contacts and histories are kept (ActWebStore).
// Command line: --port N (default 7004), --data-file <file>.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace LormeVio.Stubs.ActWebApiStandIn;

public static class ActWebApiStandInApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "7004"}");
        var store = new ActWebStore(builder.Configuration["data-file"]);
        builder.Services.AddSingleton(store);
        var tokens = new ConcurrentDictionary<string, string>();
        var app = builder.Build();

        app.MapGet("/authorize", (HttpRequest request) =>
        {
            var user = ReadBasic(request.Headers.Authorization) is var (name, password)
                ? store.Read(d => string.Equals(request.Headers["Act-Database-Name"], d.Database, StringComparison.OrdinalIgnoreCase)
                    ? d.Users.FirstOrDefault(u => string.Equals(u.UserName, name, StringComparison.OrdinalIgnoreCase) && u.Password == password)
                    : null)
                : null;
            if (user is null)
            {
                return Results.Json(new { message = "Benutzer, Kennwort oder Datenbank ist ungültig." }, statusCode: 401);
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = user.UserName;
            return Results.Text(token);
        });

        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            AuthenticationHeaderValue.TryParse(context.HttpContext.Request.Headers.Authorization, out var header)
            && header.Scheme == "Bearer" && header.Parameter is not null && tokens.ContainsKey(header.Parameter)
                ? await next(context)
                : Results.Json(new { message = "Anmeldung erforderlich." }, statusCode: 401));

        api.MapGet("/contacts", (HttpRequest request) => store.Read(d =>
            Page(d.Contacts, request, c => [c.FullName, c.Company, c.EmailAddress], c => [c.BusinessPhone, c.MobilePhone])));

        api.MapGet("/companies", (HttpRequest request) => store.Read(d =>
            Page(d.Companies, request, c => [c.Name], c => [c.Phone])));

        api.MapGet("/groups", (HttpRequest request) => store.Read(d =>
            Page(d.Groups, request, g => [g.Name, g.Description], _ => [])));

        api.MapGet("/groups/{id}/contacts", (string id) => store.Read(d =>
            d.Groups.FirstOrDefault(g => g.Id == id) is { } group
                ? Results.Json(d.Contacts.Where(c => group.ContactIds.Contains(c.Id)).ToList())
                : Results.Json(new { message = $"Gruppe {id} nicht gefunden." }, statusCode: 404)));

        api.MapGet("/users", () => store.Read(d => Results.Json(d.Users.Select(u => new { u.Id, u.UserName, u.FullName, u.Email }))));

        api.MapPost("/contacts", (ActWebContact body) =>
            string.IsNullOrWhiteSpace(body.LastName) && string.IsNullOrWhiteSpace(body.Company)
                ? Results.Json(new { message = "Nachname oder Firma fehlt." }, statusCode: 400)
                : store.Write(d =>
                {
                    var company = d.Companies.FirstOrDefault(c => string.Equals(c.Name, body.Company, StringComparison.OrdinalIgnoreCase));
                    var contact = body with { Id = Guid.NewGuid().ToString("D"), CompanyId = company?.Id ?? string.Empty };
                    d.Contacts.Add(contact);
                    return Results.Json(contact, statusCode: 201);
                }));

        api.MapPost("/histories", (ActWebHistory body, HttpRequest request) => store.Write(d =>
        {
            var unknown = body.Contacts.Where(r => d.Contacts.All(c => c.Id != r.Id))
                .Concat(body.Companies.Where(r => d.Companies.All(c => c.Id != r.Id)))
                .Select(r => r.Id).ToList();
            if (unknown.Count > 0 || body.Contacts.Count + body.Companies.Count == 0)
            {
                return Results.Json(new { message = "Historie braucht bekannte Kontakte oder Firmen: " + string.Join(", ", unknown) }, statusCode: 400);
            }

            AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var header);
            var history = body with { Id = Guid.NewGuid().ToString("D"), CreatedBy = tokens[header!.Parameter!] };
            d.Histories.Add(history);
            return Results.Json(history, statusCode: 201);
        }));

        return app;
    }

    /// <summary>The items matching $search (text in a name field or a number in a phone field), at most $top.</summary>
    private static IResult Page<T>(IEnumerable<T> items, HttpRequest request, Func<T, string[]> texts, Func<T, string[]> phones)
    {
        var search = request.Query["$search"].ToString().Trim();
        var digits = Digits(search);
        var isNumber = digits.Length > 0 && search.All(c => char.IsDigit(c) || " +-/()".Contains(c));
        var top = int.TryParse(request.Query["$top"], out var value) && value > 0 ? value : 100;
        return Results.Json(items
            .Where(item => search.Length == 0
                || texts(item).Any(text => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)
                || (isNumber && phones(item).Any(phone => NumbersMatch(digits, Digits(phone ?? string.Empty)))))
            .Take(top)
            .ToList());
    }

    private static string Digits(string value) => new(value.Where(char.IsDigit).ToArray());

    private static bool NumbersMatch(string left, string right) =>
        left.Length > 0 && right.Length > 0
        && (left == right || (Math.Min(left.Length, right.Length) >= 7 && (left.EndsWith(right) || right.EndsWith(left))));

    private static (string Name, string Password)? ReadBasic(string? authorization)
    {
        if (!AuthenticationHeaderValue.TryParse(authorization, out var header) || header.Scheme != "Basic" || header.Parameter is null)
        {
            return null;
        }

        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter));
            var colon = pair.IndexOf(':');
            return colon < 0 ? null : (pair[..colon], pair[(colon + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
