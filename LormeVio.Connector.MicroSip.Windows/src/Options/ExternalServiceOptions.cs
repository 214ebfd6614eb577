using Microsoft.Extensions.Configuration;

namespace LormeVio.Connector.MicroSip.Windows.Options;

/// <summary>
/// Base addresses of the Google and Microsoft services (sign-in, contacts, Custom Search), bound
/// from the "ExternalServices" section. They default to the real services; runs and tests point
/// them at a stand-in.
/// </summary>
public sealed class ExternalServiceOptions
{
    public const string SectionName = "ExternalServices";

    public string GoogleAccountsBaseUrl { get; init; } = "https://accounts.google.com";
    public string GoogleOAuthBaseUrl { get; init; } = "https://oauth2.googleapis.com";
    public string GooglePeopleBaseUrl { get; init; } = "https://people.googleapis.com";
    public string GoogleSearchBaseUrl { get; init; } = "https://www.googleapis.com";
    public string MicrosoftLoginBaseUrl { get; init; } = "https://login.microsoftonline.com";
    public string MicrosoftGraphBaseUrl { get; init; } = "https://graph.microsoft.com";

    public static ExternalServiceOptions From(IConfiguration configuration) =>
        configuration.GetSection(SectionName).Get<ExternalServiceOptions>() ?? new ExternalServiceOptions();
}
