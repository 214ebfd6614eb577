/*
 * Carries one flag for an install request; it defaults to false.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class VirtualAudioAdapterInstallRequest
{
    public bool EnableTestSigning { get; init; }
}
