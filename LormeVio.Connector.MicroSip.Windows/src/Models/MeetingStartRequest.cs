/*
 * Optional loopback and microphone device ids for starting a meeting; either may be null.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MeetingStartRequest
{
    public string? LoopbackDeviceId { get; init; }
    public string? MicrophoneDeviceId { get; init; }
}
