/*
 * Describes one SIP provider's defaults as init-only properties; only Id and DisplayName must be
 * set, and every other property falls back to an empty string, false, or the default shown beside
 * it.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class SipProviderPreset
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public string Category { get; init; } = "SIP";

    public string ProviderName { get; init; } = string.Empty;

    public string DefaultServer { get; init; } = string.Empty;

    public string DefaultDomain { get; init; } = string.Empty;

    public string DefaultProxy { get; init; } = string.Empty;

    public string DefaultTransport { get; init; } = "udp";

    /// <summary>
    /// Stored as raw text with {provider} and {username} placeholders; this class performs no
    /// substitution.
    /// </summary>
    public string DisplayNameTemplate { get; init; } = "{provider} {username}";

    public bool RequiresManualServer { get; init; }

    public bool RequiresManualDomain { get; init; }

    public bool RequiresManualProxy { get; init; }

    public bool RequiresPortalLookup { get; init; }

    public string ExampleServer { get; init; } = string.Empty;

    public string ExampleDomain { get; init; } = string.Empty;

    public string ExampleProxy { get; init; } = string.Empty;

    public string DocumentationUrl { get; init; } = string.Empty;

    public string Notes { get; init; } = string.Empty;

    public string VerificationSource { get; init; } = "Official";

    /// <summary>
    /// Defaults to an empty array rather than null, so enumerating Tags needs no null check.
    /// </summary>
    public string[] Tags { get; init; } = Array.Empty<string>();
}
