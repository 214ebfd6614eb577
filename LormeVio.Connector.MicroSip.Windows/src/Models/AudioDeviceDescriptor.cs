namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// An active audio endpoint. Direction is "render" or "capture"; the two flags mark the default
/// endpoint for multimedia and for communications.
/// </summary>
public sealed record AudioDeviceDescriptor(
    string Id,
    string DisplayName,
    string Direction,
    bool IsDefault,
    bool IsDefaultCommunications);
