/*
 * Holds the result of a transcription quota status lookup. The two factories keep the flags
 * consistent with the payload: Ok always sets both flags to true and carries a status, while Fail
 * always clears Success and Status.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record PortalTranscriptionQuotaStatusResult(
    bool Success,
    bool EndpointAvailable,
    string Message,
    TranscriptionQuotaStatus? Status,
    IReadOnlyDictionary<string, string>? Metadata = null)
{
    public static PortalTranscriptionQuotaStatusResult Ok(
        string message,
        TranscriptionQuotaStatus status,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        return new PortalTranscriptionQuotaStatusResult(
            Success: true,
            EndpointAvailable: true,
            Message: message,
            Status: status,
            Metadata: metadata);
    }

    /// <summary>
    /// A failure is recorded as coming from an available endpoint unless the caller passes false
    /// for endpointAvailable.
    /// </summary>
    public static PortalTranscriptionQuotaStatusResult Fail(
        string message,
        IReadOnlyDictionary<string, string>? metadata = null,
        bool endpointAvailable = true)
    {
        return new PortalTranscriptionQuotaStatusResult(
            Success: false,
            EndpointAvailable: endpointAvailable,
            Message: message,
            Status: null,
            Metadata: metadata);
    }
}
