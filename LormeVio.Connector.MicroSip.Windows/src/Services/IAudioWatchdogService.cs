/*
 * Declares one async read of the audio watchdog's status snapshot.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IAudioWatchdogService
{
    Task<AudioWatchdogStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken);
}
