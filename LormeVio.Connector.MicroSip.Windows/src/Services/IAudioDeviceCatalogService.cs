/*
 * Declares synchronous audio device listing and lookup by id; the lookup may return null.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IAudioDeviceCatalogService
{
    IReadOnlyCollection<AudioDeviceDescriptor> GetDevices();

    AudioDeviceDescriptor? GetDeviceById(string deviceId);
}
