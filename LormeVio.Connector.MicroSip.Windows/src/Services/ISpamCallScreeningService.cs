using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Evaluates incoming caller numbers against the spam list.
/// </summary>
public interface ISpamCallScreeningService
{
    /// <summary>
    /// EvaluateAsync takes the event time explicitly, so one number can be judged at a given
    /// moment.
    /// </summary>
    Task<SpamScreeningResult> EvaluateAsync(string rawPhoneNumber, DateTimeOffset occurredAt, CancellationToken cancellationToken);

    /// <summary>
    /// HandleIncomingCallAsync takes no time, so it covers the live-call path rather than replay of
    /// past events.
    /// </summary>
    Task<SpamScreeningResult> HandleIncomingCallAsync(string rawPhoneNumber, CancellationToken cancellationToken);

    /// <summary>Decorates history entries in place with spam status.</summary>
    Task AnnotateCallHistoryAsync(IReadOnlyCollection<MicroSipCallHistoryEntry> entries, CancellationToken cancellationToken);
}
