namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Leichtgewichtiger Anruf-State-Automat, gefüttert mit Hook-Events
/// (idle|ringing|dialing|in-call).
/// </summary>
public interface ICallStateTracker
{
    string CurrentState { get; }
    void ApplyHookEvent(string eventType);
    /// <summary>
    /// The event passes the new state string, one of the CallPresenceStates values.
    /// </summary>
    event Action<string>? StateChanged;
}
