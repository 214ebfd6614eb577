/*
 * Builds a fresh list of active Windows Core Audio endpoints through NAudio, tagging each with a
 * direction ("render" or "capture") and whether it is the default multimedia or communications
 * endpoint for that direction. GetDevices first reads the four default endpoint ids, then feeds
 * the active render and capture collections through AddDevices, and sorts the result.
 * GetDeviceById reruns that full enumeration and matches by id. No state is kept between calls.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using NAudio.CoreAudioApi;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class AudioDeviceCatalogService : IAudioDeviceCatalogService
{
    public IReadOnlyCollection<AudioDeviceDescriptor> GetDevices()
    {
        using var enumerator = new MMDeviceEnumerator();

        // A failed default lookup yields null, so no endpoint compares equal to it and IsDefault
        // stays false instead of the whole listing failing.
        var defaultRenderDeviceId = TryGetDefaultDeviceId(enumerator, DataFlow.Render, Role.Multimedia);
        var defaultRenderCommunicationsDeviceId = TryGetDefaultDeviceId(enumerator, DataFlow.Render, Role.Communications);
        var defaultCaptureDeviceId = TryGetDefaultDeviceId(enumerator, DataFlow.Capture, Role.Multimedia);
        var defaultCaptureCommunicationsDeviceId = TryGetDefaultDeviceId(enumerator, DataFlow.Capture, Role.Communications);

        var devices = new List<AudioDeviceDescriptor>();
        AddDevices(devices, enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active), "render", defaultRenderDeviceId, defaultRenderCommunicationsDeviceId);
        AddDevices(devices, enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active), "capture", defaultCaptureDeviceId, defaultCaptureCommunicationsDeviceId);

        // Ordinal case-insensitive ordering puts every "capture" device before every "render"
        // device, each group alphabetical by display name.
        return devices
            .OrderBy(device => device.Direction, StringComparer.OrdinalIgnoreCase)
            .ThenBy(device => device.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public AudioDeviceDescriptor? GetDeviceById(string? deviceId)
    {
        // Null, empty or whitespace-only ids return null without enumerating any devices.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }

        // Each call enumerates devices anew, so the answer reflects the system at call time; with
        // duplicate ids the first one in sorted order wins.
        return GetDevices().FirstOrDefault(device => string.Equals(device.Id, deviceId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    private static void AddDevices(
        ICollection<AudioDeviceDescriptor> devices,
        MMDeviceCollection collection,
        string direction,
        string? defaultDeviceId,
        string? defaultCommunicationsDeviceId)
    {
        foreach (var device in collection)
        {
            // When the default id is null, string.Equals with a non-null device id is false, so
            // neither flag is set.
            devices.Add(new AudioDeviceDescriptor(
                Id: device.ID,
                DisplayName: device.FriendlyName,
                Direction: direction,
                IsDefault: string.Equals(device.ID, defaultDeviceId, StringComparison.OrdinalIgnoreCase),
                IsDefaultCommunications: string.Equals(device.ID, defaultCommunicationsDeviceId, StringComparison.OrdinalIgnoreCase)));
        }
    }

    private static string? TryGetDefaultDeviceId(MMDeviceEnumerator enumerator, DataFlow flow, Role role)
    {
        try
        {
            // Any exception, such as when no endpoint exists for this flow and role, is caught
            // below; the endpoint is disposed once its id has been read.
            using var device = enumerator.GetDefaultAudioEndpoint(flow, role);
            return device.ID;
        }
        catch
        {
            return null;
        }
    }
}
