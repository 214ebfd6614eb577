/*
 * Immutable record holding one optional phone number; null is permitted and not checked here.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record CallTransferRequest(string? PhoneNumber);
