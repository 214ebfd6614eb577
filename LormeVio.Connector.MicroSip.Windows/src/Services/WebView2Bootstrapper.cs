using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Starts the WebView2 runtime for a browser control with its own user-data folder in the bridge
/// data folder. A failed start (for example a browser process that ends right away) is tried once
/// more; when the second attempt fails too, its exception reaches the caller. On success the
/// control's CoreWebView2 is set.
/// </summary>
public static class WebView2Bootstrapper
{
    public static async Task InitializeAsync(WebView2 browser, Action<string>? log)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("WebView2 steht nur unter Windows zur Verfügung.");
        }

        var userDataFolder = ConnectorStoragePaths.ResolveWebView2UserDataDirectory();
        Directory.CreateDirectory(userDataFolder);
        try
        {
            await StartAsync(browser, userDataFolder);
        }
        catch (Exception ex)
        {
            log?.Invoke($"WebView2 konnte im ersten Versuch nicht starten, zweiter Versuch folgt: {ex.Message}");
            await StartAsync(browser, userDataFolder);
        }
    }

    private static async Task StartAsync(WebView2 browser, string userDataFolder)
    {
        var environment = await CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: userDataFolder);
        await browser.EnsureCoreWebView2Async(environment);
    }
}
