using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// The full-size WebView window for the LormeVio Bridge app. Loads the local bridge's /app/
/// page; if the WebView2 runtime is unavailable, shows a message + the URL and falls back to the
/// default browser.
/// </summary>
public sealed class AppWindowForm : Form
{
    private static Rectangle? _lastBounds;
    private static FormWindowState _lastWindowState = FormWindowState.Normal;

    private readonly WebView2 _browser;
    private string _appUrl;
    private readonly Label _statusLabel;
    private readonly Action<string>? _log;

    /// <summary>
    /// Navigates the (already shown) window to another relative/absolute bridge URL. Used when the
    /// window is re-opened with a different target so it does not just reveal the old page.
    /// </summary>
    public void NavigateTo(string url)
    {
        _appUrl = url;
        try
        {
            _browser.CoreWebView2?.Navigate(url);
        }
        catch
        {
            // The page may already have been navigated / the host may be shutting down — ignore.
        }
    }

    public AppWindowForm(string appUrl, Icon? icon, Action<string>? log = null)
    {
        _appUrl = appUrl;
        _log = log;
        Text = "LormeVio Bridge";
        Icon = icon;
        MinimumSize = new Size(1000, 680);
        BackColor = Color.White;
        if (_lastBounds is { } bounds)
        {
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            WindowState = _lastWindowState;
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1380, 900);
        }

        _statusLabel = new()
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(100, 116, 139),
            Text = "LormeVio Bridge wird geladen...",
        };
        Controls.Add(_statusLabel);

        _browser = new()
        {
            Dock = DockStyle.Fill,
            Visible = false,
        };
        Controls.Add(_browser);

        Load += async (_, _) => await InitializeWebViewAsync();
        FormClosing += (_, _) =>
        {
            _lastWindowState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
            _lastBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        };
    }

    private async Task InitializeWebViewAsync()
    {
        try
        {
            await WebView2Bootstrapper.InitializeAsync(_browser, _log);
            if (_browser.CoreWebView2 is { } core)
            {
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    BrowserLauncher.TryOpenUrl(e.Uri);
                };
                core.NavigationStarting += (_, e) =>
                {
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) &&
                        Uri.TryCreate(_appUrl, UriKind.Absolute, out var allowed) &&
                        !string.Equals(target.Host, allowed.Host, StringComparison.OrdinalIgnoreCase))
                    {
                        e.Cancel = true;
                        BrowserLauncher.TryOpenUrl(e.Uri);
                    }
                };
            }

            _browser.CoreWebView2?.Navigate(_appUrl);
            _browser.Visible = true;
            _statusLabel.Visible = false;
        }
        catch (Exception ex)
        {
            // WebView2 could not be started even on the second attempt. Log the details and fall
            // back to the default browser.
            _log?.Invoke($"App-Fenster: WebView2 konnte auch im zweiten Versuch nicht starten — Fallback auf den Browser. Details: {ex}");
            _statusLabel.Text = "Das eingebettete Fenster konnte nicht gestartet werden (Browserprozess bricht ab).\n" +
                                "Details: " + ex.Message +
                                "\n\nDie Oberfläche wird stattdessen im Standard-Browser geöffnet.";
            BrowserLauncher.TryOpenUrl(_appUrl);
        }
    }
}
