/*
 * Immutable record carrying a single status string for a call-list item.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record CallListItemStatusRequest(string Status);
