using System.Security.Cryptography;

namespace LormeVio.Connector.MicroSip.Windows.Services.HC24MasterBypass;

/// <summary>
/// GALSAZA-Master-Public-Key, gegen die Notfall-Bypass-Tokens geprüft werden.
/// </summary>
internal static class HC24MasterPublicKey
{
    /// <summary>
    /// Base64 des DER-kodierten SubjectPublicKeyInfo (X.509 SPKI) — ECDSA P-256, nur Public Key.
    /// </summary>
    private const string SubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwXDPmme8VEdt15ubOx6TLC2HyM39pybqpAX3oP1r29njZlXfwc4oADbiJaKz4vcjmBVg8PpXuDkMcrGy5jJIMQ==";

    /// <summary>
    /// True, wenn ein gueltiger Public-Key konfiguriert ist. False bedeutet, dass die Bridge
    /// noch nicht fuer Master-Bypass-Tokens freigegeben ist.
    /// </summary>
    public static bool IsConfigured =>
        !string.IsNullOrWhiteSpace(SubjectPublicKeyInfoBase64) &&
        !string.Equals(SubjectPublicKeyInfoBase64, "NOT-CONFIGURED", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// SPKI-DER-Bytes fuer die ECDsa-Instanz.
    /// </summary>
    public static byte[] SubjectPublicKeyInfo
    {
        get
        {
            // Checked before decoding so an unset key gives a clear InvalidOperationException
            // instead of a FormatException. Validate checks IsConfigured first, so this getter
            // does not throw there.
            if (!IsConfigured)
            {
                throw new InvalidOperationException(
                    "GALSAZA Master-Public-Key ist nicht konfiguriert. Siehe scripts/New-HC24MasterKeypair.ps1 für das einmalige Setup.");
            }

            return Convert.FromBase64String(SubjectPublicKeyInfoBase64);
        }
    }
}
