/*
 * Holds the header name and API key value bound from the "Security" configuration section.
 */
namespace LormeVio.Connector.MicroSip.Windows.Options;

public sealed class ConnectorSecurityOptions
{
    public const string SectionName = "Security";

    public string ApiKeyHeaderName { get; init; } = "X-Connector-ApiKey";
    public string ApiKey { get; init; } = "change-me";
}
