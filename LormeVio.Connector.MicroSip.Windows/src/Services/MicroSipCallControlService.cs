using System.Runtime.InteropServices;
using System.Text;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Gesprächssteuerung von MicroSIP. MicroSIP besitzt keine Remote-API: Befehle
/// werden über seine Kommandozeile an die laufende Instanz übergeben.
/// </summary>
public sealed class MicroSipCallControlService : IMicroSipCallControlService
{
    private const string MainWindowClass = "MicroSIP";
    private const uint GwOwner = 4;
    private const uint WmDeviceChange = 0x0219;
    private const int DbtDevNodesChanged = 7;

    private readonly IConnectorSettingsStore _settingsStore;
    private readonly IConnectorRuntimeState _runtimeState;
    private readonly ILogger<MicroSipCallControlService> _logger;

    public MicroSipCallControlService(
        IConnectorSettingsStore settingsStore,
        IConnectorRuntimeState runtimeState,
        ILogger<MicroSipCallControlService> logger)
    {
        _settingsStore = settingsStore;
        _runtimeState = runtimeState;
        _logger = logger;
    }

    /// <summary>Beendet das aktuelle Gespräch (MicroSIP-/hangupall).</summary>
    public Task<ConnectorActionResult> HangUpAsync(CancellationToken cancellationToken) =>
        SendCommandAsync("/hangupall", "Gespräch beendet.", cancellationToken);

    /// <summary>Nimmt einen eingehenden Anruf an (MicroSIP-/answer).</summary>
    public Task<ConnectorActionResult> AnswerAsync(CancellationToken cancellationToken) =>
        SendCommandAsync("/answer", "Anruf angenommen.", cancellationToken);

    /// <summary>Lehnt einen eingehenden Anruf ab (MicroSIP-/hangupincoming).</summary>
    public Task<ConnectorActionResult> RejectAsync(CancellationToken cancellationToken) =>
        SendCommandAsync("/hangupincoming", "Anruf abgelehnt.", cancellationToken);

    /// <summary>
    /// Blind-Übergabe: übergibt das aktuelle Gespräch an <paramref name="phoneNumber"/> (MicroSIP-/transfer:&lt;ziel&gt;).
    /// Die Rufnummer wird wie bei der Anwahl bereinigt und mit den Wählregeln aufbereitet.
    /// </summary>
    public async Task<ConnectorActionResult> TransferAsync(string phoneNumber, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var target = PrepareDialTarget(phoneNumber, settings);
        if (string.IsNullOrWhiteSpace(target))
        {
            return Record(ConnectorActionResult.Fail("Keine gültige Rufnummer für die Weiterleitung angegeben."));
        }

        return await SendCommandAsync(BuildTransferCommand(target),
            $"Gespräch wird an {target} übergeben (Blind-Übergabe).", cancellationToken);
    }

    /// <summary>Sendet DTMF-Töne (MicroSIP-/dtmf:&lt;zeichen&gt;) — nur Ziffern, * und # sind gültig.</summary>
    public async Task<ConnectorActionResult> SendDtmfAsync(string digits, CancellationToken cancellationToken)
    {
        if (!IsValidDtmfSequence(digits))
        {
            return Record(ConnectorActionResult.Fail("DTMF-Eingabe ungültig — erlaubt sind nur Ziffern, * und #."));
        }

        return await SendCommandAsync(BuildDtmfCommand(digits), $"DTMF {digits} gesendet.", cancellationToken);
    }

    /// <summary>
    /// Bereitet eine Rufnummer zum Wählen oder Übergeben auf: säubert sie wie eine Anwahl und
    /// wendet die Wählregeln an. Liefert <see cref="string.Empty"/>
    /// wenn keine verwertbare Nummer verbleibt.
    /// </summary>
    internal static string PrepareDialTarget(string phoneNumber, ConnectorSettings settings)
    {
        var cleaned = MicroSipProcessService.SanitizePhoneNumberForDial(phoneNumber);
        return string.IsNullOrWhiteSpace(cleaned) ? string.Empty : settings.ApplyDialRules(cleaned);
    }

    /// <summary>Baut den MicroSIP-Übergabe-Befehl zu einer bereitgestellten Zielrufnummer.</summary>
    internal static string BuildTransferCommand(string target) => $"/transfer:{target}";

    /// <summary>Baut den MicroSIP-DTMF-Befehl zu einer (bereits geprüften) Zeichenfolge.</summary>
    internal static string BuildDtmfCommand(string digits) => $"/dtmf:{digits}";

    /// <summary>Gültig sind ausschließlich Ziffern sowie * und #.</summary>
    internal static bool IsValidDtmfSequence(string? digits) =>
        !string.IsNullOrEmpty(digits) && digits.All(c => char.IsAsciiDigit(c) || c == '*' || c == '#');

    /// <summary>
    /// Stößt den Neuaufbau der Audiogeräte in MicroSIP an (WM_DEVICECHANGE an
    /// die eigene Instanz).
    /// </summary>
    public async Task<ConnectorActionResult> ReconnectAudioAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Record(ConnectorActionResult.Fail("Audio neu verbinden ist nur unter Windows möglich."));
        }

        var settings = await _settingsStore.GetAsync(cancellationToken);
        var windows = FindMainWindows(settings.MicroSipExecutablePath);
        if (windows.Count == 0)
        {
            return Record(ConnectorActionResult.Fail("MicroSIP läuft nicht — es gibt kein Gespräch, dessen Audio neu verbunden werden könnte."));
        }

        foreach (var window in windows)
        {
            PostMessage(window, WmDeviceChange, DbtDevNodesChanged, nint.Zero);
        }

        _logger.LogWarning("AUDIO-RECOVERY: Geräte-Neuaufbau in MicroSIP angestoßen (manuell, Gespräch aktiv: {CallActive}).",
            _runtimeState.IsCallActive);
        // Stiller Erfolg: kein Hinweistext.
        return Record(ConnectorActionResult.Ok(string.Empty));
    }

    private async Task<ConnectorActionResult> SendCommandAsync(string command, string successMessage, CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var executablePath = settings.MicroSipExecutablePath;
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return Record(ConnectorActionResult.Fail("MicroSIP wurde nicht gefunden."));
        }

        // Ohne laufendes MicroSIP würde das Kommando stumm wirkungslos bleiben. Fenster gibt es nur
        // unter Windows; sonst zählt der Prozess.
        if (OperatingSystem.IsWindows() ? FindMainWindows(executablePath).Count == 0 : !MicroSipProcessService.IsProgramRunning(executablePath))
        {
            return Record(ConnectorActionResult.Fail("MicroSIP läuft nicht — es gibt kein Gespräch."));
        }

        return Record(MicroSipProcessService.StartExecutable(executablePath, command, "MicroSIP", _logger)
            ?? ConnectorActionResult.Ok(successMessage));
    }

    private ConnectorActionResult Record(ConnectorActionResult result)
    {
        _runtimeState.SetLastMicroSipAction(result);
        return result;
    }

    /// <summary>
    /// Top-Level-Fenster ohne Besitzer mit der Fensterklasse von MicroSIP, deren
    /// Prozess (sofern ein Pfad angegeben ist) zur erwarteten Programmdatei gehört.
    /// </summary>
    private static List<nint> FindMainWindows(string? executablePath)
    {
        var windows = new List<nint>();
        var expectedPath = string.IsNullOrWhiteSpace(executablePath) ? null : Path.GetFullPath(executablePath);

        EnumWindows((window, _) =>
        {
            var className = new StringBuilder(64);
            if (GetClassName(window, className, className.Capacity) > 0
                && string.Equals(className.ToString(), MainWindowClass, StringComparison.Ordinal)
                && GetWindow(window, GwOwner) == nint.Zero
                && GetWindowThreadProcessId(window, out var processId) != 0)
            {
                if (expectedPath is null || string.Equals(TryGetProcessPath(processId), expectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    windows.Add(window);
                }
            }
            return true;
        }, nint.Zero);

        return windows;
    }

    private static string? TryGetProcessPath(uint processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById((int)processId);
            // Nur exakt die Session dieser Connector-Instanz.
            if (!OwnSessionProcessFilter.IsOwnSession(process))
            {
                return null;
            }

            var fileName = process.MainModule?.FileName;
            return string.IsNullOrWhiteSpace(fileName) ? null : Path.GetFullPath(fileName);
        }
        catch
        {
            return null;
        }
    }

    private delegate bool EnumWindowsProc(nint window, nint parameter);

    [DllImport("user32.dll", EntryPoint = "EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint parameter);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
}
