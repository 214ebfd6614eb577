/*
 * Runs the bridge app window on its own STA thread with a Windows Forms message loop that has no
 * main form, and lets other threads open it through ShowAsync. StartAsync starts the thread, and
 * RunUiLoop creates a hidden dispatcher control and signals _uiStarted. Every window action is
 * marshalled onto that thread through InvokeOnUiThreadAsync. StopAsync ends the loop with
 * Application.ExitThread and waits briefly for _uiStopped. Off Windows, or in a non-interactive
 * session, no thread starts and ShowAsync fails at once.
 */
using System.Runtime.InteropServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Options;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Contracts.Routes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// Hosts the LormeVio Bridge app window on a dedicated STA UI thread in the background host
/// process, and exposes Show as an IAppWindowService.
/// </summary>
public sealed class AppWindowService(
    IOptions<ConnectorSiteOptions> siteOptions,
    ILogger<AppWindowService> logger) : IHostedService, IAppWindowService
{
    private readonly ILogger<AppWindowService> _logger = logger;
    /// <summary>
    /// The configured base URL without a trailing slash, or the bridge default when none is set;
    /// EnsureWindow uses it only when no running URL can be read from the data directory.
    /// </summary>
    private readonly string _configuredSiteUrl = (siteOptions.Value.Url ?? BridgeDefaults.DefaultBaseUrl).TrimEnd('/');
    private readonly string _bridgeDataDirectory = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LormeVio Bridge", "data");
    private Thread? _uiThread;
    private Control? _uiDispatcher;
    private AppWindowForm? _window;
    private Icon? _windowIcon;
    private bool _uiAvailable;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting callers from running inline on the UI thread
    /// when RunUiLoop completes these sources.
    /// </summary>
    private readonly TaskCompletionSource _uiStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _uiStopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _shutdownTokenSource = new();

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // No UI thread here, but _uiStarted is still completed so nothing waiting on it hangs;
        // _uiAvailable stays false, so ShowAsync returns a failure result.
        if (!OperatingSystem.IsWindows() || !Environment.UserInteractive)
        {
            _uiStarted.TrySetResult();
            return Task.CompletedTask;
        }

        _uiAvailable = true;
        // A background thread does not keep the process alive if the loop is still running at
        // exit.
        _uiThread = new Thread(RunUiLoop)
        {
            IsBackground = true,
            Name = "LormeVio.AppWindow",
        };
        // Windows Forms needs a single-threaded apartment, and the state must be set before Start.
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _shutdownTokenSource.Cancel();
        // Without a UI thread (off Windows, or not interactive) there is nothing to stop.
        if (!_uiAvailable || !_uiStarted.Task.IsCompleted || _uiStopped.Task.IsCompleted)
        {
            return;
        }

        await ExitUiThreadAsync(cancellationToken);

        try
        {
            // Waits at most two seconds, or until cancellation, for the loop to end; StopAsync
            // then returns whether or not it did.
            await Task.WhenAny(_uiStopped.Task, Task.Delay(TimeSpan.FromSeconds(2), cancellationToken));
        }
        catch (OperationCanceledException)
        {
        }
    }

    // Kept out of StopAsync so that StopAsync names no Windows Forms type: off Windows that
    // assembly is absent, and compiling StopAsync would fail even though the UI never started.
    private async Task ExitUiThreadAsync(CancellationToken cancellationToken)
    {
        if (_uiDispatcher is { IsDisposed: false } dispatcher)
        {
            try
            {
                await InvokeOnUiThreadAsync(Application.ExitThread, cancellationToken);
            }
            catch
            {
            }
        }
    }

    public Task<ConnectorActionResult> ShowAsync(CancellationToken cancellationToken)
        => ShowAsync(relativeUrl: null, cancellationToken);

    /// <summary>
    /// Opens the app window. With a relative URL (e.g. "/app/index.html?view=settings") the window
    /// is navigated to that page. Otherwise the window loads the default "/app/" page.
    /// </summary>
    public async Task<ConnectorActionResult> ShowAsync(string? relativeUrl, CancellationToken cancellationToken)
    {
        if (!_uiAvailable)
        {
            return ConnectorActionResult.Fail("Das App-Fenster ist in dieser Umgebung nicht verfügbar.");
        }

        return await ShowOnUiThreadAsync(relativeUrl, cancellationToken);
    }

    // Kept out of ShowAsync for the same reason as ExitUiThreadAsync: off Windows the check above answers first.
    private async Task<ConnectorActionResult> ShowOnUiThreadAsync(string? relativeUrl, CancellationToken cancellationToken)
    {
        // If the UI loop failed, RunUiLoop still completes _uiStarted, and DisposeUi has cleared
        // the dispatcher, so the check below returns a failure.
        await _uiStarted.Task.WaitAsync(cancellationToken);
        if (_uiDispatcher is not { IsDisposed: false })
        {
            return ConnectorActionResult.Fail("Das App-Fenster wird noch gestartet.");
        }

        try
        {
            await InvokeOnUiThreadAsync(() => EnsureWindow(relativeUrl), cancellationToken);
            return ConnectorActionResult.Ok();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "App-Fenster konnte nicht geöffnet werden.");
            return ConnectorActionResult.Fail("App-Fenster konnte nicht geöffnet werden: " + exception.Message);
        }
    }

    private void RunUiLoop()
    {
        try
        {
            _uiDispatcher = new Control();
            // Reading Handle creates the window handle on this thread, so InvokeRequired and
            // BeginInvoke on the dispatcher marshal to this thread.
            _ = _uiDispatcher.Handle;
            _uiStarted.TrySetResult();
            // Runs without a main form, so closing the app window does not end the loop; only
            // ExitThread from ExitUiThreadAsync does.
            Application.Run();
        }
        catch (Exception exception)
        {
            // Completed on failure as well, so ShowOnUiThreadAsync callers are not left waiting.
            _uiStarted.TrySetResult();
            _logger.LogError(exception, "App-Fenster-UI konnte nicht gestartet werden.");
        }
        finally
        {
            // Runs on the UI thread after the loop ends, before _uiStopped lets StopAsync
            // continue.
            DisposeUi();
            _uiStopped.TrySetResult();
        }
    }

    private void EnsureWindow(string? relativeUrl = null)
    {
        var siteUrl = (BridgePortResolver.TryReadRunningUrl(_bridgeDataDirectory) ?? _configuredSiteUrl).TrimEnd('/');
        var pageUrl = string.IsNullOrWhiteSpace(relativeUrl)
            ? siteUrl + "/app/"
            : siteUrl + "/" + relativeUrl.TrimStart('/');
        // A new form is built only when none exists or the last one was disposed; the FormClosed
        // handler clears the field so the next call creates a fresh one.
        if (_window is null || _window.IsDisposed)
        {
            _window = new AppWindowForm(pageUrl, ResolveWindowIcon(), message => _logger.LogWarning("{AppWindowMessage}", message));
            _window.FormClosed += (_, _) => _window = null;
        }
        else if (!string.IsNullOrWhiteSpace(relativeUrl))
        {
            // The window is (being) reopened with a specific target — navigate to that page
            // instead of just revealing the old one.
            _window.NavigateTo(pageUrl);
        }

        if (!_window.Visible)
        {
            _window.Show();
        }

        // Show does not restore a minimized window, so it is set back to Normal before it is
        // raised.
        if (_window.WindowState == FormWindowState.Minimized)
        {
            _window.WindowState = FormWindowState.Normal;
        }

        _window.BringToFront();
        _window.Activate();
    }

    private async Task InvokeOnUiThreadAsync(Action action, CancellationToken cancellationToken)
    {
        if (_uiDispatcher is not { IsDisposed: false })
        {
            throw new InvalidOperationException("Das App-Fenster ist nicht verfügbar.");
        }

        // Already on the UI thread, the action runs inline and any exception goes straight to the
        // caller.
        if (!_uiDispatcher.InvokeRequired)
        {
            action();
            return;
        }

        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation only ends the wait; a callback already queued with BeginInvoke may still
        // run later.
        using var registration = cancellationToken.Register(() => completionSource.TrySetCanceled(cancellationToken));
        _uiDispatcher.BeginInvoke(new MethodInvoker(() =>
        {
            try
            {
                action();
                completionSource.TrySetResult();
            }
            catch (Exception exception)
            {
                // The action's exception is rethrown to the caller at the await below.
                completionSource.TrySetException(exception);
            }
        }));
        await completionSource.Task;
    }

    private Icon ResolveWindowIcon()
    {
        // The icon is resolved once and reused for every window created later.
        if (_windowIcon is not null)
        {
            return _windowIcon;
        }

        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(".Assets.LormeVio.ico", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(resourceName))
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream is not null)
            {
                using var icon = new Icon(stream);
                // The clone is kept because the loaded icon and its stream are disposed when this
                // block ends.
                _windowIcon = (Icon)icon.Clone();
                return _windowIcon;
            }
        }

        // Used when no embedded resource ends with ".Assets.LormeVio.ico" or its stream cannot be
        // opened.
        _windowIcon = SystemIcons.Application;
        return _windowIcon;
    }

    private void DisposeUi()
    {
        if (_window is not null && !_window.IsDisposed)
        {
            var window = _window;
            // Close runs the form's closing handlers, which store its bounds for the next window,
            // before Dispose.
            window.Close();
            window.Dispose();
        }

        _window = null;
        _uiDispatcher?.Dispose();
        _uiDispatcher = null;
        // The shared system icon is left undisposed; only the cloned embedded icon belongs to this
        // service.
        if (_windowIcon is not null && _windowIcon != SystemIcons.Application)
        {
            _windowIcon.Dispose();
        }

        _windowIcon = null;
    }
}
