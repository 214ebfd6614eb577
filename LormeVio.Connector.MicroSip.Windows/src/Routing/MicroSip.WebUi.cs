#if WINDOWS
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// Serves the web root ("wwwroot" beside the program) at "/app" with index.html as the default
/// document: the page that the app window, the tray and "open in browser" load.
/// </summary>
public static class ConnectorWebUi
{
    public static WebApplication UseConnectorWebUi(this WebApplication app)
    {
        app.UseFileServer(new FileServerOptions
        {
            RequestPath = "/app",
            FileProvider = app.Environment.WebRootFileProvider,
        });
        return app;
    }
}

public sealed record WizardStateResponse(
    bool IsComplete,
    DateTimeOffset? CompletedAt,
    string CurrentStep,
    IReadOnlyCollection<string> CompletedSteps,
    IReadOnlyCollection<string> RemainingSteps,
    IReadOnlyDictionary<string, string> SkippedSteps);

public sealed record WizardStepRequest(
    string StepId,
    bool? Completed,
    string Skipped,
    Dictionary<string, object> Patch);

public sealed record WizardResetRequest(string Reason);

public sealed record WizardPortalLookupRequest(string CustomerCode);

public sealed record WizardPortalRegisterRequest(
    string CustomerCode,
    string DisplayName,
    string AdminEmail,
    string AdminFirstName,
    string AdminLastName,
    string ContactPerson,
    string Phone,
    string Country,
    string PreferredLocale,
    bool MarketingConsent,
    string TermsAcceptedVersion);

public sealed record WizardPortalVerifyRequest(
    string RegistrationId,
    string TenantPublicId,
    string AdminEmail,
    string Code);
#endif
