/*
 * Holds a hook event type and its parameter, both empty unless set.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MicroSipHookRequest
{
    public string EventType { get; init; } = string.Empty;

    public string Parameter { get; init; } = string.Empty;
}
