using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace LormeVio.Tests;

/// <summary>
/// Runs requests through a built app's middleware and endpoints without a server, so no hosted
/// service starts.
/// </summary>
internal sealed class RoutePipeline(WebApplication app)
{
    private readonly RequestDelegate _pipeline = ((IApplicationBuilder)app).Build();

    public async Task<(HttpStatusCode Status, string Body)> SendAsync(string method, string url, object? body = null)
    {
        await using var scope = app.Services.CreateAsyncScope();
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        (context.Request.Method, context.Request.Path, context.Response.Body) = (method, url, new MemoryStream());
        if (body is not null)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(body, JsonSerializerOptions.Web);
            (context.Request.ContentType, context.Request.Body) = ("application/json", new MemoryStream(json));
            context.Features.Set<IHttpRequestBodyDetectionFeature>(new HasBody());
        }

        await _pipeline(context);
        return ((HttpStatusCode)context.Response.StatusCode, Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()));
    }

    private sealed class HasBody : IHttpRequestBodyDetectionFeature
    {
        public bool CanHaveBody => true;
    }
}
