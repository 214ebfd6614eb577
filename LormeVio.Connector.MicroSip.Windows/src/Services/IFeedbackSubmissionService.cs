using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// The response is nullable, so callers must handle a missing reply.
/// </summary>
public interface IFeedbackSubmissionService
{
    Task<FeedbackSubmissionResponse?> SubmitAsync(
        FeedbackSubmissionRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Sends the feedback buffered as pending again; returns how many the portal accepted.
    /// </summary>
    Task<int> RetryPendingAsync(CancellationToken cancellationToken);
}
