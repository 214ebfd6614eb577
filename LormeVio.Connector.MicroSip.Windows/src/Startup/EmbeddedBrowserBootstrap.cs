/*
 * Sets a per-user browser emulation registry value of 11001 for a fixed executable name and for
 * the running process's file name. It does nothing off Windows and ignores any error.
 */
using Microsoft.Win32;

namespace LormeVio.Connector.MicroSip.Windows.Startup;

internal static class EmbeddedBrowserBootstrap
{
    private const string BrowserEmulationRegistryPath = "Software\\Microsoft\\Internet Explorer\\Main\\FeatureControl\\FEATURE_BROWSER_EMULATION";
    private const int InternetExplorer11EdgeMode = 11001;

    public static void EnsureBrowserEmulation()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Any registry failure is swallowed, so startup goes on without the setting.
        try
        {
            using RegistryKey? featureKey = Registry.CurrentUser.CreateSubKey(BrowserEmulationRegistryPath);
            if (featureKey is null)
            {
                return;
            }

            // When the process has this same name, the second call finds the value already set and
            // skips the write.
            SetBrowserEmulationValue(featureKey, "LormeVio.ConnectorBridge.exe");

            string? processName = Path.GetFileName(Environment.ProcessPath);
            if (!string.IsNullOrWhiteSpace(processName))
            {
                SetBrowserEmulationValue(featureKey, processName);
            }
        }
        catch
        {
        }
    }

    private static void SetBrowserEmulationValue(RegistryKey featureKey, string executableName)
    {
        if (string.IsNullOrWhiteSpace(executableName))
        {
            return;
        }

        // Only an exact DWORD match is skipped; a missing value, another number or another type is
        // overwritten.
        if (featureKey.GetValue(executableName) is int currentValue && currentValue == InternetExplorer11EdgeMode)
        {
            return;
        }

        featureKey.SetValue(executableName, InternetExplorer11EdgeMode, RegistryValueKind.DWord);
    }
}
