using System;
using Microsoft.Win32;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public static class LoopbackIntranetZoneService
{
    private const string RangesKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\Ranges\LormeVioLoopback";
    private const string EscRangesKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap\EscRanges\LormeVioLoopback";
    /// <summary>
    /// Zone number 1 is the Local intranet zone in the Windows URL security zone numbering.
    /// </summary>
    private const int IntranetZone = 1;

    /// <summary>
    /// Registriert 127.0.0.1 in den Intranet-Zonen des aktuellen Benutzers.
    /// Dadurch wird der Connector im In-App-WebView wie eine lokale Domain behandelt.
    /// Fehler sind nicht kritisch.
    /// </summary>
    public static void EnsureLoopbackIsIntranet(Action<string>? logWarning = null)
    {
        foreach (var keyPath in new[] { RangesKeyPath, EscRangesKeyPath })
        {
            try
            {
                // CreateSubKey also opens an existing key, so repeated calls overwrite the same
                // two values.
                using var key = Registry.CurrentUser.CreateSubKey(keyPath);
                if (key is null)
                {
                    continue;
                }

                key.SetValue(":Range", "127.0.0.1", RegistryValueKind.String);
                // The value name is the URL scheme; only http requests to the range are mapped to
                // the zone.
                key.SetValue("http", IntranetZone, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                // The exception is caught per key path, so a failure on Ranges still lets
                // EscRanges be attempted.
                logWarning?.Invoke($"Intranet-Zone für 127.0.0.1 konnte nicht gesetzt werden ({keyPath}): {ex.Message}");
            }
        }
    }
}
