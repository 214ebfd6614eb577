using LormeVio.Connector.MicroSip.Windows.Startup;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Autostart über den Run-Schlüssel des aktuellen Benutzers: der Eintrag startet die Bridge mit
/// <see cref="AutoStartLaunch.Argument"/>. Nur unter Windows; sonst ist IsSupported false und Apply
/// meldet PlatformNotSupportedException.
/// </summary>
public sealed class WindowsAutoStartService(ILogger<WindowsAutoStartService> logger) : IWindowsAutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "LormeVio Bridge";

    public bool IsSupported => OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(Environment.ProcessPath);

    public bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return !string.IsNullOrWhiteSpace(key?.GetValue(RunValueName) as string);
    }

    public void Apply(bool enable)
    {
        if (!OperatingSystem.IsWindows() || !IsSupported)
        {
            throw new PlatformNotSupportedException("Autostart ist nur unter Windows verfügbar.");
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        var existing = key.GetValue(RunValueName) as string;
        var expected = BuildRunCommand(Environment.ProcessPath!);
        var action = ResolveRepairAction(existing, expected, enable);
        if (action == AutostartRepairAction.Remove)
        {
            key.DeleteValue(RunValueName, throwOnMissingValue: false);
        }
        else if (action == AutostartRepairAction.Requote)
        {
            key.SetValue(RunValueName, expected, RegistryValueKind.String);
        }

        if (action != AutostartRepairAction.Keep)
        {
            logger.LogInformation("Autostart-Eintrag: {Action} ({Command}).", action, expected);
        }
    }

    /// <summary>
    /// The Run value: the quoted executable path (paths with spaces stay one argument) followed by
    /// the autostart marker.
    /// </summary>
    public static string BuildRunCommand(string executablePath)
        => $"\"{executablePath.Trim().Trim('"')}\" {AutoStartLaunch.Argument}";

    /// <summary>
    /// Disabled: an existing entry is removed. Enabled: an entry equal to the expected command
    /// (ignoring case) is kept; a missing, unquoted or stale one is rewritten.
    /// </summary>
    public static AutostartRepairAction ResolveRepairAction(string? existingValue, string expectedCommand, bool enable)
    {
        if (!enable)
        {
            return string.IsNullOrWhiteSpace(existingValue) ? AutostartRepairAction.Keep : AutostartRepairAction.Remove;
        }

        return string.Equals(existingValue?.Trim(), expectedCommand, StringComparison.OrdinalIgnoreCase)
            ? AutostartRepairAction.Keep
            : AutostartRepairAction.Requote;
    }
}
