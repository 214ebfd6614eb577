namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// The softphone process. So far only the dial-number cleaning that call control shares with the
/// dialling is written; the process control itself (IMicroSipProcessService) is still pending.
/// </summary>
public sealed partial class MicroSipProcessService
{
    /// <summary>
    /// Keeps what MicroSIP can dial: digits, * and #, and a leading +. Spaces, dashes, slashes,
    /// brackets and letters are dropped; a null or blank number gives an empty string.
    /// </summary>
    public static string SanitizePhoneNumberForDial(string? phoneNumber)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return string.Empty;
        }

        var trimmed = phoneNumber.Trim();
        var digits = new string(trimmed.Where(c => char.IsAsciiDigit(c) || c is '*' or '#').ToArray());
        return trimmed.StartsWith('+') && digits.Length > 0 ? "+" + digits : digits;
    }
}
