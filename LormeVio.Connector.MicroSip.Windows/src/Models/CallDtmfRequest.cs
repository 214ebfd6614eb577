namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Digits is nullable, so a request may arrive without digits.
/// </summary>
public sealed record CallDtmfRequest(string? Digits);
