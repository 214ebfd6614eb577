using System.Runtime.InteropServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Windows TAPI: lists the telephony lines (TAPI 3 addresses) and hands a call to Windows' call
/// manager (assisted telephony). Elsewhere there is no line and a call is refused.
/// </summary>
public sealed class TapiLineService(ILogger<TapiLineService> logger) : ITapiLineService
{
    private const string UnavailableMessage = "Windows TAPI ist nur unter Windows verfügbar.";

    /// <summary>
    /// The configured name is trimmed and matched case-insensitively, and the token is not
    /// consulted. On other platforms the list is always empty.
    /// </summary>
    public Task<IReadOnlyCollection<TapiLineOption>> GetAvailableLinesAsync(string configuredLineName, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyCollection<TapiLineOption>>(OperatingSystem.IsWindows()
            ? ReadLineNames()
                .Select(name => new TapiLineOption(name, name, string.Equals(name, configuredLineName?.Trim(), StringComparison.OrdinalIgnoreCase)))
                .ToArray()
            : []);

    public async Task<ConnectorActionResult> RequestMakeCallAsync(string phoneNumber, string configuredLineName, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            return ConnectorActionResult.Fail(UnavailableMessage);
        }

        // A blank configured line skips this check. Otherwise the call is refused when no TAPI
        // address matches, which includes the case where TAPI could not be read at all.
        if (!string.IsNullOrWhiteSpace(configuredLineName)
            && !(await GetAvailableLinesAsync(configuredLineName, cancellationToken)).Any(line => line.IsConfigured))
        {
            return ConnectorActionResult.Fail($"Die TAPI-Leitung \"{configuredLineName}\" wurde nicht gefunden.");
        }

        // The configured line is only checked for existence and is not passed on, so Windows' call
        // manager chooses the line. The two empty strings are the called party and the comment,
        // and any nonzero return is reported with its code.
        var error = TapiRequestMakeCall(phoneNumber, "LormeVio Bridge", string.Empty, string.Empty);
        return error == 0
            ? ConnectorActionResult.Ok($"Anruf an {phoneNumber} über Windows TAPI übergeben.")
            : ConnectorActionResult.Fail($"Windows TAPI hat den Anruf abgelehnt (Fehler {error}).");
    }

    /// <summary>The address names that TAPI 3 reports; an unreadable TAPI gives no line.</summary>
    private List<string> ReadLineNames()
    {
        var names = new List<string>();
        try
        {
            // An unregistered ProgID yields no lines and logs nothing.
            var tapiType = Type.GetTypeFromProgID("TAPI.TAPI.1");
            if (tapiType is null)
            {
                return names;
            }

            // Initialize has to run before Addresses is read. The finally block calls Shutdown
            // even when reading a name throws.
            dynamic tapi = Activator.CreateInstance(tapiType)!;
            tapi.Initialize();
            try
            {
                foreach (var address in tapi.Addresses)
                {
                    names.Add((string)address.AddressName);
                }
            }
            finally
            {
                tapi.Shutdown();
            }
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // Only COM, cast and late-binding errors are caught. Names read before the failure are
            // still returned.
            logger.LogWarning(exception, "TAPI-Leitungen konnten nicht gelesen werden.");
        }

        return names;
    }

    [DllImport("tapi32.dll", EntryPoint = "tapiRequestMakeCallW", CharSet = CharSet.Unicode)]
    private static extern int TapiRequestMakeCall(string destAddress, string appName, string calledParty, string comment);
}
