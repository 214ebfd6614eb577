using System.Diagnostics;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// The call client chosen in PreferredCallClient: MicroSIP (its process service), the 3CX client
/// (its program at ThreeCxExecutablePath, dialled through the ThreeCxDialUriTemplate link) or
/// Windows TAPI (the line in WindowsTapiLineName, which needs no client program).
/// </summary>
public sealed class DesktopCallClientService(
    IConnectorSettingsStore settingsStore,
    IMicroSipProcessService microSipProcessService,
    ITapiLineService tapiLineService,
    ILogger<DesktopCallClientService> logger) : IDesktopCallClientService
{
    private const string ThreeCxName = "3CX";

    public async Task<ConnectorActionResult> EnsureRunningAsync(CancellationToken cancellationToken) =>
        await IsRunningAsync(cancellationToken)
            ? ConnectorActionResult.Ok($"{await DisplayNameAsync(cancellationToken)} läuft.")
            : await StartAsync(cancellationToken);

    public async Task<ConnectorActionResult> StartAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        return DesktopCallClientKinds.Normalize(settings.PreferredCallClient) switch
        {
            DesktopCallClientKinds.ThreeCx => MicroSipProcessService.IsProgramRunning(settings.ThreeCxExecutablePath)
                ? ConnectorActionResult.Ok("3CX Client läuft bereits.")
                : MicroSipProcessService.StartExecutable(settings.ThreeCxExecutablePath, string.Empty, ThreeCxName, logger)
                  ?? ConnectorActionResult.Ok("3CX Client wurde gestartet."),
            DesktopCallClientKinds.WindowsTapi => TapiNeedsNoClient(),
            _ => await microSipProcessService.StartAsync(cancellationToken),
        };
    }

    public async Task<ConnectorActionResult> RestartAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        switch (DesktopCallClientKinds.Normalize(settings.PreferredCallClient))
        {
            case DesktopCallClientKinds.ThreeCx:
                foreach (var process in MicroSipProcessService.FindProcesses(settings.ThreeCxExecutablePath))
                {
                    using (process)
                    {
                        process.Kill();
                        await process.WaitForExitAsync(cancellationToken);
                    }
                }

                return await StartAsync(cancellationToken);
            case DesktopCallClientKinds.WindowsTapi:
                return TapiNeedsNoClient();
            default:
                return await microSipProcessService.RestartAsync(cancellationToken);
        }
    }

    public async Task<ConnectorActionResult> DialAsync(DialCommand command, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var kind = DesktopCallClientKinds.Normalize(settings.PreferredCallClient);
        if (kind == DesktopCallClientKinds.MicroSip)
        {
            return await microSipProcessService.DialAsync(command, cancellationToken);
        }

        var target = MicroSipCallControlService.PrepareDialTarget(command.PhoneNumber, settings);
        if (string.IsNullOrWhiteSpace(target))
        {
            return ConnectorActionResult.Fail("Keine gültige Rufnummer zum Wählen angegeben.");
        }

        if (kind == DesktopCallClientKinds.WindowsTapi)
        {
            return await tapiLineService.RequestMakeCallAsync(target, settings.WindowsTapiLineName, cancellationToken);
        }

        // The 3CX client takes calls through the link it is registered for (callto: by default).
        var link = settings.ThreeCxDialUriTemplate.Replace("{number}", target, StringComparison.OrdinalIgnoreCase);
        try
        {
            using var process = Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            logger.LogInformation("3CX-Wahl {Link} übergeben.", link);
            return ConnectorActionResult.Ok($"Wählvorgang für {target} an den 3CX Client übergeben.");
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "3CX-Wahl {Link} konnte nicht übergeben werden.", link);
            return ConnectorActionResult.Fail($"3CX-Wahl konnte nicht übergeben werden: {exception.Message}");
        }
    }

    public async Task<bool> IsRunningAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        switch (DesktopCallClientKinds.Normalize(settings.PreferredCallClient))
        {
            case DesktopCallClientKinds.ThreeCx:
                return MicroSipProcessService.IsProgramRunning(settings.ThreeCxExecutablePath);
            case DesktopCallClientKinds.WindowsTapi:
                return (await tapiLineService.GetAvailableLinesAsync(settings.WindowsTapiLineName, cancellationToken)).Count > 0;
            default:
                return await microSipProcessService.IsRunningAsync(cancellationToken);
        }
    }

    private static ConnectorActionResult TapiNeedsNoClient() =>
        OperatingSystem.IsWindows()
            ? ConnectorActionResult.Ok("Windows TAPI braucht kein eigenes Programm.")
            : ConnectorActionResult.Fail("Windows TAPI ist nur unter Windows verfügbar.");

    private async Task<string> DisplayNameAsync(CancellationToken cancellationToken) =>
        DesktopCallClientKinds.ToDisplayName((await settingsStore.GetAsync(cancellationToken)).PreferredCallClient);
}
