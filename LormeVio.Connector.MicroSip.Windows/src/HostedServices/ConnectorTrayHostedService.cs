using System.Runtime.InteropServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

/// <summary>
/// The bridge's icon in the notification area (open, call protocol, exit), the global hotkey for a region capture
/// (EnableScreenCaptureHotkey, ScreenCaptureHotkey; read at start), the region selection it starts and the
/// incoming-call overlay (EnableIncomingCallOverlay, IncomingCallOverlayDurationSeconds), all on an STA UI
/// thread of its own. Only on Windows with a desktop, as AppWindowService; elsewhere nothing starts and no
/// capture is started.
/// </summary>
public sealed class ConnectorTrayHostedService(
    ScreenCaptureService screenCaptureService,
    IAppWindowService appWindowService,
    CallProtocolWindowService callProtocolWindowService,
    IConnectorSettingsStore settingsStore,
    IHostApplicationLifetime applicationLifetime,
    ILogger<ConnectorTrayHostedService> logger) : IHostedService, IIncomingCallNotificationPresenter, IScreenRegionCaptureTrigger
{
    private const int HotkeyId = 1;
    private const int WmHotkey = 0x0312;
    private static readonly nint DpiAwarenessPerMonitorV2 = -4;

    private readonly TaskCompletionSource _uiStarted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Thread? _uiThread;
    private TrayDispatcher? _dispatcher;
    private NotifyIcon? _notifyIcon;
    private IncomingCallOverlayForm? _overlay;
    private ScreenRegionSelectionForm? _selection;
    private bool _uiAvailable;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows() || !Environment.UserInteractive)
        {
            return Task.CompletedTask;
        }

        _uiAvailable = true;
        _uiThread = new Thread(RunUiLoop)
        {
            IsBackground = true,
            Name = "LormeVio.Tray",
        };
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (_uiAvailable && _uiStarted.Task.IsCompleted)
        {
            ExitUiThread();
            _uiThread?.Join(TimeSpan.FromSeconds(2));
        }

        return Task.CompletedTask;
    }

    public async Task ShowIncomingCallAsync(IncomingCallOverlayNotification notification, CancellationToken cancellationToken)
    {
        if (!_uiAvailable)
        {
            return;
        }

        var settings = await settingsStore.GetAsync(cancellationToken);
        if (settings.EnableIncomingCallOverlay)
        {
            await _uiStarted.Task.WaitAsync(cancellationToken);
            ShowOverlay(notification, TimeSpan.FromSeconds(settings.IncomingCallOverlayDurationSeconds));
        }
    }

    public async Task<bool> TriggerRegionCaptureAsync(CancellationToken cancellationToken)
    {
        if (!_uiAvailable)
        {
            return false;
        }

        await _uiStarted.Task.WaitAsync(cancellationToken);
        return InvokeRegionSelection();
    }

    // ---- UI thread; kept out of the methods above so that they name no Windows Forms type ----

    private void RunUiLoop()
    {
        try
        {
            // Physical pixels, as ScreenCaptureService captures in, so a selected region is captured as seen.
            SetThreadDpiAwarenessContext(DpiAwarenessPerMonitorV2);
            var settings = settingsStore.GetAsync(CancellationToken.None).GetAwaiter().GetResult();
            _dispatcher = new TrayDispatcher(() => StartRegionSelection());
            _ = _dispatcher.Handle;
            var menu = new ContextMenuStrip();
            menu.Items.Add("LormeVio Bridge öffnen", null, (_, _) => OpenAppWindow());
            menu.Items.Add("Anrufprotokoll", null, (_, _) => _ = callProtocolWindowService.RequestOpenWindowAsync());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Beenden", null, (_, _) => applicationLifetime.StopApplication());
            _notifyIcon = new NotifyIcon { Icon = LoadIcon(), Text = "LormeVio Bridge", ContextMenuStrip = menu, Visible = true };
            _notifyIcon.DoubleClick += (_, _) => OpenAppWindow();
            RegisterHotkey(settings);
            _uiStarted.TrySetResult();
            Application.Run();
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Das Symbol im Infobereich konnte nicht gestartet werden.");
        }
        finally
        {
            _uiStarted.TrySetResult();
            _overlay?.Dispose();
            _selection?.Dispose();
            if (_notifyIcon is not null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.ContextMenuStrip?.Dispose();
                _notifyIcon.Dispose();
            }

            if (_dispatcher is not null)
            {
                UnregisterHotKey(_dispatcher.Handle, HotkeyId);
                _dispatcher.Dispose();
            }
        }
    }

    private void RegisterHotkey(ConnectorSettings settings)
    {
        if (!settings.EnableScreenCaptureHotkey)
        {
            return;
        }

        if (!GlobalHotkeyParser.TryParse(settings.ScreenCaptureHotkey, out var hotkey))
        {
            logger.LogWarning("Das Tastenkürzel „{Hotkey}“ für die Bildschirmaufnahme ist ungültig.", settings.ScreenCaptureHotkey);
        }
        else if (!RegisterHotKey(_dispatcher!.Handle, HotkeyId, hotkey.Modifiers, hotkey.VirtualKey))
        {
            logger.LogWarning("Das Tastenkürzel {Hotkey} ist bereits von einem anderen Programm belegt.", hotkey.NormalizedLabel);
        }
    }

    private bool InvokeRegionSelection()
        => _dispatcher is { IsDisposed: false } dispatcher && dispatcher.Invoke(StartRegionSelection);

    /// <summary>Opens the region selection; false while one is open already.</summary>
    private bool StartRegionSelection()
    {
        if (_selection is not null)
        {
            return false;
        }

        // Off the UI thread, so the store's awaits cannot wait for this thread.
        var settings = Task.Run(() => settingsStore.GetAsync(CancellationToken.None)).GetAwaiter().GetResult();
        var selection = new ScreenRegionSelectionForm(settings.ScreenMagnifierRadius);
        selection.RegionSelected += region => _ = CaptureRegionAsync(region);
        selection.FormClosed += (_, _) => _selection = null;
        _selection = selection;
        selection.Show();
        selection.Activate();
        return true;
    }

    private async Task CaptureRegionAsync(Rectangle region)
    {
        // Lets the closed selection leave the screen before the capture.
        await Task.Delay(200);
        var result = await Task.Run(() => screenCaptureService.CaptureScreenshot(new ScreenshotRequest
        {
            Mode = "region",
            X = region.X,
            Y = region.Y,
            Width = region.Width,
            Height = region.Height,
        }));
        _notifyIcon?.ShowBalloonTip(
            4000,
            result.Success ? "Bildschirmfoto gespeichert" : "Bildschirmfoto fehlgeschlagen",
            result.Success ? result.FileName : result.Message,
            result.Success ? ToolTipIcon.Info : ToolTipIcon.Warning);
    }

    private void ShowOverlay(IncomingCallOverlayNotification notification, TimeSpan duration)
    {
        if (_dispatcher is not { IsDisposed: false } dispatcher)
        {
            return;
        }

        dispatcher.BeginInvoke(new MethodInvoker(() =>
        {
            _overlay?.Close();
            var overlay = new IncomingCallOverlayForm(notification, duration);
            overlay.FormClosed += (_, _) =>
            {
                if (_overlay == overlay)
                {
                    _overlay = null;
                }
            };
            _overlay = overlay;
            overlay.Show();
        }));
    }

    private void OpenAppWindow() => _ = appWindowService.ShowAsync(CancellationToken.None);

    private void ExitUiThread()
    {
        if (_dispatcher is { IsDisposed: false } dispatcher)
        {
            dispatcher.BeginInvoke(new MethodInvoker(Application.ExitThread));
        }
    }

    private static Icon LoadIcon()
    {
        var assembly = typeof(ConnectorTrayHostedService).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(".Assets.LormeVio.ico", StringComparison.OrdinalIgnoreCase));
        using var stream = resourceName is null ? null : assembly.GetManifestResourceStream(resourceName);
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }

    /// <summary>The UI thread's hidden window: takes invokes and the hotkey message.</summary>
    private sealed class TrayDispatcher(Action onHotkey) : Control
    {
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmHotkey)
            {
                onHotkey();
            }

            base.WndProc(ref m);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);
}
