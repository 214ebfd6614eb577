/*
 * Holds the outcome of asking the portal for a transcription quota decision: a success flag,
 * endpoint reachability, a message, the decision when one exists, and optional metadata.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record PortalTranscriptionQuotaDecisionResult(
    bool Success,
    bool EndpointAvailable,
    string Message,
    TranscriptionQuotaDecision? Decision,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    /// <summary>
    /// A success result always marks the endpoint as available and carries a non-null decision.
    /// </summary>
    public static PortalTranscriptionQuotaDecisionResult Ok(
        string message,
        TranscriptionQuotaDecision decision,
        IReadOnlyDictionary<string, string>? metadata = null) =>
        new(
            Success: true,
            EndpointAvailable: true,
            Message: message,
            Decision: decision,
            Metadata: metadata);

    /// <summary>
    /// A failure result leaves Decision null, and EndpointAvailable stays true unless the caller
    /// passes false.
    /// </summary>
    public static PortalTranscriptionQuotaDecisionResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null,
        bool endpointAvailable = true) =>
        new(
            Success: false,
            EndpointAvailable: endpointAvailable,
            Message: message,
            Decision: null,
            Metadata: metadata);
}
