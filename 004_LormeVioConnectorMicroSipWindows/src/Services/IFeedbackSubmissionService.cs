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
}
