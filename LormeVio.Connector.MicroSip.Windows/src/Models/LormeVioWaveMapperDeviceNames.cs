/*
 * Names the LormeVioWaveMapper audio devices and tests device names against them.
 */
using System;

namespace LormeVio.Connector.MicroSip.Windows.Models;

public static class LormeVioWaveMapperDeviceNames
{
    public const string Prefix = "LormeVioWaveMapper";
    public const string Speaker = "LormeVioWaveMapper Speaker";
    public const string Microphone = "LormeVioWaveMapper Microphone";
    public const string Control = "LormeVioWaveMapper Control";

    /// <summary>
    /// Null or whitespace names give false; otherwise it is a case-insensitive substring test, so
    /// "Line (lormeviowavemapper speaker)" matches.
    /// </summary>
    public static bool Matches(string? displayName)
        => !string.IsNullOrWhiteSpace(displayName)
           && displayName.Contains(Prefix, StringComparison.OrdinalIgnoreCase);
}
