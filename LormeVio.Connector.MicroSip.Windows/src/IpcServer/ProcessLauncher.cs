using System.Diagnostics;
using LormeVio.Connector.MicroSip.Windows.Services;

namespace LormeVio.Connector.MicroSip.Windows.IpcServer;

/// <summary>
/// Hands what the call protocol opens on to the desktop: a link to the default browser, a caller
/// profile (JSON) as a file to the program the desktop opens it with. Only on Windows; elsewhere,
/// or when the desktop refuses, both throw, and the workspace action reports the message.
/// </summary>
public sealed class ProcessLauncher
{
    public void OpenUrl(string url)
    {
        if (!BrowserLauncher.TryOpenUrl(url))
        {
            throw new InvalidOperationException($"Der Link {url} konnte nicht im Browser geöffnet werden (nur unter Windows mit Desktop).");
        }
    }

    public void OpenCallerProfile(string json)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Die Anrufer-Details lassen sich nur unter Windows öffnen.");
        }

        var path = Path.Combine(ConnectorStoragePaths.ResolveSharedDataRoot(), "caller-profile.json");
        File.WriteAllText(path, json);
        using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
