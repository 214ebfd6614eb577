/*
 * Names the supported desktop call clients and maps any input string onto one of them.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public static class DesktopCallClientKinds
{
    public const string MicroSip = "microsip";
    public const string ThreeCx = "3cx";
    public const string WindowsTapi = "windows-tapi";

    /// <summary>
    /// Trims and lowercases before matching, so " 3CX " becomes "3cx"; null, empty and unknown
    /// values fall back to microsip.
    /// </summary>
    public static string Normalize(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            ThreeCx => ThreeCx,
            WindowsTapi => WindowsTapi,
            _ => MicroSip
        };

    public static string ToDisplayName(string? value) =>
        Normalize(value) switch
        {
            ThreeCx => "3CX Client",
            WindowsTapi => "Windows TAPI",
            _ => "MicroSIP"
        };
}
