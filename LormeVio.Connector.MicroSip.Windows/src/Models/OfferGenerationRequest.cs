/*
 * Input for generating an offer from a session; Preset defaults to "de" and the other strings to
 * empty, so an unset request still names a preset.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class OfferGenerationRequest
{
    public string SessionId { get; init; } = string.Empty;
    public string Preset { get; init; } = "de";
    public string AdditionalContext { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public string CustomerCompany { get; init; } = string.Empty;
}
