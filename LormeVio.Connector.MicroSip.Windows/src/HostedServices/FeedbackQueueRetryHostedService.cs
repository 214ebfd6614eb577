using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Resends feedback that could not reach the portal and is buffered locally as "pending".
/// </summary>
public sealed class FeedbackQueueRetryHostedService(
    IFeedbackSubmissionService feedbackSubmissionService,
    ILogger<FeedbackQueueRetryHostedService> logger) : BackgroundService
{
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await Task.Delay(StartupDelay, stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await feedbackSubmissionService.RetryPendingAsync(stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    logger.LogWarning(exception, "Gepuffertes Feedback konnte nicht nachgereicht werden — nächster Lauf in {Interval}.", Interval);
                }

                await Task.Delay(Interval, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // host shutting down
        }
    }
}
