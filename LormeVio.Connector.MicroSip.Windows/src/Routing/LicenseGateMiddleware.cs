/*
 * Stops each HTTP request while the current license state is blocked, unless LicenseGatePolicy
 * exempts the request path. The exemption check also takes whether the host runs in Development.
 * Blocked requests never reach later middleware and get status 423 with a JSON error body.
 */
using LormeVio.Connector.MicroSip.Windows.Services.License;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

public sealed class LicenseGateMiddleware
{
    public const int LockedStatusCode = 423;

    private readonly RequestDelegate _next;
    private readonly ILicenseStateService _licenseStateService;
    private readonly IHostEnvironment _environment;

    public LicenseGateMiddleware(
        RequestDelegate next,
        ILicenseStateService licenseStateService,
        IHostEnvironment environment)
    {
        _next = next;
        _licenseStateService = licenseStateService;
        _environment = environment;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var state = _licenseStateService.Current;
        // The state is read once per request. When the license is not blocked, the exemption check
        // is skipped entirely.
        if (!state.IsBlocked ||
            LicenseGatePolicy.IsExempt(context.Request.Path.Value, _environment.IsDevelopment()))
        {
            await _next(context);
            return;
        }

        // The status code must be set before the body is written, because the headers go out with
        // the first write.
        context.Response.StatusCode = LockedStatusCode;
        await context.Response.WriteAsJsonAsync(new
        {
            ok = false,
            error = "license_blocked",
            status = state.Status.ToString(),
            message = "Bridge gesperrt: " + state.Message
        });
    }
}
