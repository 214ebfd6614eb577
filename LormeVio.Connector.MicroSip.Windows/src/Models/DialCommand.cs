/*
 * Dial request; ClientId defaults to "microsip-agent" and ProfileId may be null.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class DialCommand
{
    public string PhoneNumber { get; init; } = string.Empty;

    public string? ProfileId { get; init; }

    public string ClientId { get; init; } = "microsip-agent";
}
