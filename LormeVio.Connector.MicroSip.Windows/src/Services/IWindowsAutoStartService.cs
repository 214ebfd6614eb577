/*
 * Reads and toggles autostart; IsSupported lets callers check for support before calling Apply.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IWindowsAutoStartService
{
    bool IsSupported { get; }
    bool IsEnabled();
    void Apply(bool enable);
}
