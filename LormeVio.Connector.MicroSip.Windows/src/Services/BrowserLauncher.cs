using System.Diagnostics;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Opens a web address in the user's default browser. Only absolute http(s) addresses are opened,
/// and only on Windows; elsewhere, or when the shell refuses, the answer is false.
/// </summary>
public static class BrowserLauncher
{
    public static bool TryOpenUrl(string? url)
    {
        if (!OperatingSystem.IsWindows()
            || !Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var target)
            || (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
