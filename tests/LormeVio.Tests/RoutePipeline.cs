/*
 * Lets tests call the connector's HTTP routes in process. Connector builds a WebApplication from
 * the program's registration and router. SendAsync pushes one new HttpContext per call through
 * that app's built pipeline, in its own service scope, and returns the status and the body text.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using LormeVio.Connector.MicroSip.Windows.Routing;
using LormeVio.Connector.MicroSip.Windows.Startup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LormeVio.Tests;

/// <summary>
/// Runs requests through a built app's middleware and endpoints without a server, so no hosted
/// service starts.
/// </summary>
internal sealed class RoutePipeline(WebApplication app)
{
    /// <summary>
    /// Built once; the app is never run, so calls reach the middleware and endpoints directly.
    /// </summary>
    private readonly RequestDelegate _pipeline = ((IApplicationBuilder)app).Build();

    public async Task<(HttpStatusCode Status, string Body)> SendAsync(string method, string url, object? body = null)
    {
        await using var scope = app.Services.CreateAsyncScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        // Splits at the first '?': "/calls?x=1&y=2" gives path "/calls" and query "?x=1&y=2".
        // Without a '?', the query is null.
        var (path, query) = url.Split('?', 2) is [var p, var q] ? (p, "?" + q) : (url, null);
        (context.Request.Method, context.Request.Path, context.Request.QueryString, context.Response.Body) =
            (method, path, new QueryString(query), new MemoryStream());
        if (body is not null)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web);
            (context.Request.ContentType, context.Request.Body) = ("application/json", new MemoryStream(json));
            // Marks the request as having a body, so JSON body binding reads it.
            context.Features.Set<IHttpRequestBodyDetectionFeature>(new HasBody());
        }

        await _pipeline(context);
        // The response body was set to a MemoryStream above, so the cast holds.
        return ((HttpStatusCode)context.Response.StatusCode, Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
    }

    /// <summary>
    /// The connector's own registration and router without the licence gate, with its settings file
    /// and a copy of the MicroSIP stand-in in the given folder; more registrations may replace its own.
    /// </summary>
    public static WebApplication Connector(string folder, Action<IServiceCollection>? replace = null)
    {
        // Copies each MicroSipStandIn file from the test output folder into the given folder, next
        // to the settings file.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "MicroSipStandIn*"))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        var builder = WebApplication.CreateBuilder();
        builder.Configuration["ConnectorSite:SettingsFilePath"] = Path.Combine(folder, "connector-settings.json");
        builder.Logging.ClearProviders();
        builder.Services.AddConnectorServices(builder.Configuration);
        // Runs after AddConnectorServices, so these registrations come later and win single
        // resolution.
        replace?.Invoke(builder.Services);
        var app = builder.Build();
        app.UseRouting();
        app.MapConnectorRoutes();
        app.UseEndpoints(_ => { });
        return app;
    }

    private sealed class HasBody : IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => true;
    }
}
