/*
 * Publishes a call presence status as a string. CallPresenceStates lists the states idle, ringing,
 * dialing and in-call.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IAvonePresencePublisher
{
    Task PublishAsync(string status, CancellationToken cancellationToken);
}

/// <summary>
/// Anruf-Zustände für die Presence-Veröffentlichung.
/// </summary>
public static class CallPresenceStates
{
    public const string Idle = "idle";
    public const string Ringing = "ringing";
    public const string Dialing = "dialing";
    public const string InCall = "in-call";
}
