/*
 * Starts a screen-region capture and reports the outcome as a bool.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IScreenRegionCaptureTrigger
{
    Task<bool> TriggerRegionCaptureAsync(CancellationToken cancellationToken);
}
