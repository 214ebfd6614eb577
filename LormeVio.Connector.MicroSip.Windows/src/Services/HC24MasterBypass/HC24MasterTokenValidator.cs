/*
 * Checks a bypass token of the form prefix, Base64URL payload, dot, Base64URL signature entirely
 * offline and turns it into a MasterTokenValidationResult. Validate runs a fixed sequence and
 * returns at the first failing step: format and decoding, then the ECDSA signature over the
 * decoded payload using the key from HC24MasterPublicKey, then JSON parsing, then the tenant
 * match, the lifetime bounds and the time window. Since the signature is checked before
 * deserialization, only signed payloads reach the JSON parser.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LormeVio.Connector.MicroSip.Windows.Services.HC24MasterBypass;

/// <summary>
/// Validiert GALSAZA-Master-Bypass-Tokens lokal. Die Prüfung erfolgt komplett offline:
///   - ECDSA-P-256-Signatur gegen den fest einkompilierten GALSAZA-Public-Key
///   - Base64URL-Decoding (URL-safe, kein Padding noetig)
///   - Pruft Tenant-Match (Token-Tenant === lokaler Connector-Tenant)
///   - Pruft Ablauf (IssuedAt &le; Now &lt; ExpiresAt) und Maximum-Lifetime
/// </summary>
public sealed class HC24MasterTokenValidator
{
    /// <summary>Praefix, mit dem alle vom Portal generierten Tokens beginnen.</summary>
    private const string TokenPrefix = "hc24mb.v1.";

    /// <summary>
    /// Hardcoded Maximal-Lifetime fuer ein Bypass-Token. Die Frist ist auf 30 Tage begrenzt,
    /// laenger gueltige Tokens werden abgelehnt.
    /// </summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromDays(30);

    /// <summary>
    /// Web defaults make property-name matching case-insensitive when the payload is read.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Validiert <paramref name="token"/> gegen die erwarteten Parameter. Bei Erfolg liefert
    /// die Methode aktive Token-Daten + Restlaufzeit, bei Misserfolg eine erlaeuternde
    /// Statusmeldung.
    /// </summary>
    /// <param name="token">Der dem Connector uebergebene Master-Bypass-Token (oder null/leer).</param>
    /// <param name="currentTenantIdentifier">Tenant-ID der laufenden Connector-Instanz, leer wenn unbekannt.</param>
    /// <param name="now">Aktuelle UTC-Zeit (zur Testbarkeit injizierbar).</param>
    public MasterTokenValidationResult Validate(string? token, string currentTenantIdentifier, DateTimeOffset now)
    {
        // Missing input is not an error: it yields None, so callers can tell "no bypass
        // configured" apart from Invalid.
        if (string.IsNullOrWhiteSpace(token))
        {
            return MasterTokenValidationResult.None();
        }

        // Whitespace around a pasted token is dropped, and the prefix matches regardless of case.
        string normalized = token.Trim();
        if (!normalized.StartsWith(TokenPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return MasterTokenValidationResult.Invalid("Token-Format unbekannt — erwartet wird 'hc24mb.v1.<payload>.<signature>'.");
        }

        string body = normalized[TokenPrefix.Length..];
        // Splits at the first dot only. A dotIndex of -1 (no dot) or 0 (empty payload) is
        // rejected, and so is a dot in the last position (empty signature). Example: body
        // "abc.def" gives dotIndex 3, payload "abc" and signature "def".
        int dotIndex = body.IndexOf('.');
        if (dotIndex <= 0 || dotIndex >= body.Length - 1)
        {
            return MasterTokenValidationResult.Invalid("Token-Format unvollstaendig — Payload und Signatur müssen mit einem Punkt getrennt sein.");
        }

        string payloadBase64Url = body[..dotIndex];
        // Any further dots stay in the signature part and make its decoding fail below.
        string signatureBase64Url = body[(dotIndex + 1)..];

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            // An invalid character or a length with remainder 1 after dividing by 4 surfaces here
            // as a FormatException.
            payloadBytes = Base64UrlDecode(payloadBase64Url);
            signatureBytes = Base64UrlDecode(signatureBase64Url);
        }
        catch (FormatException)
        {
            return MasterTokenValidationResult.Invalid("Token enthält ungueltiges Base64-URL-Encoding.");
        }

        // Checked before the import because SubjectPublicKeyInfo throws InvalidOperationException
        // when no key is configured, and the catch below would not handle that.
        if (!HC24MasterPublicKey.IsConfigured)
        {
            return MasterTokenValidationResult.Invalid(
                "GALSAZA Master-Public-Key ist in dieser Bridge nicht hinterlegt. Bitte aktuelle Bridge-Version verwenden oder mit GALSAZA-Support kontaktieren.");
        }

        // Signatur pruefen (ECDsa P-256, raw r||s = IeeeP1363FixedFieldConcatenation)
        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(HC24MasterPublicKey.SubjectPublicKeyInfo, out _);
            // The signature covers the decoded payload bytes, not the Base64URL text. It must be
            // the fixed-width r||s form, which is 64 bytes for P-256, not DER.
            bool signatureValid = ecdsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (!signatureValid)
            {
                return MasterTokenValidationResult.Invalid("Token-Signatur ist ungültig (kein Match gegen GALSAZA-Public-Key).");
            }
        }
        catch (CryptographicException ex)
        {
            // Unusable key or signature data can throw here instead of returning false. Either way
            // the result is Invalid and carries the framework's message.
            return MasterTokenValidationResult.Invalid($"Signatur-Prüfung fehlgeschlagen: {ex.Message}");
        }

        MasterTokenPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<MasterTokenPayload>(payloadBytes, PayloadJsonOptions);
        }
        catch (JsonException ex)
        {
            return MasterTokenValidationResult.Invalid($"Payload konnte nicht gelesen werden: {ex.Message}");
        }

        // A payload that is the JSON literal null deserializes to null without throwing.
        if (payload is null)
        {
            return MasterTokenValidationResult.Invalid("Payload ist leer.");
        }

        // Tenant-Match: nur prüfen wenn Token einen Tenant nennt UND die Bridge einen kennt.
        if (!string.IsNullOrWhiteSpace(payload.Tenant) &&
            !string.IsNullOrWhiteSpace(currentTenantIdentifier) &&
            !string.Equals(payload.Tenant.Trim(), currentTenantIdentifier.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return MasterTokenValidationResult.Invalid(
                $"Token wurde für Tenant '{payload.Tenant}' ausgestellt, Bridge läuft aber unter '{currentTenantIdentifier}'.");
        }

        // A missing issuedAt or expiresAt deserializes to DateTimeOffset.MinValue. If both are
        // missing the lifetime is zero; if only issuedAt is missing it is huge. The two checks
        // below reject both cases.
        TimeSpan lifetime = payload.ExpiresAt - payload.IssuedAt;
        // This check does not depend on the current time, so an over-long token is refused even
        // inside its window. Example: issued at day 0 and expiring at day 31 gives 31 days and
        // fails. Exactly 30 days passes, because the comparison is strict.
        if (lifetime > MaxLifetime)
        {
            return MasterTokenValidationResult.Invalid(
                $"Token-Lebensdauer ueberschreitet das GALSAZA-Maximum von {MaxLifetime.TotalDays:0} Tagen ({lifetime.TotalDays:0.0} Tage).");
        }

        if (lifetime <= TimeSpan.Zero)
        {
            return MasterTokenValidationResult.Invalid("Token-Lebensdauer ist negativ oder null.");
        }

        // An ExpiresAt equal to now still counts as active, with zero remaining lifetime. An
        // expired result keeps the payload and reports how long ago the token ran out.
        if (payload.ExpiresAt < now)
        {
            return MasterTokenValidationResult.Expired(payload, now - payload.ExpiresAt);
        }

        // Allows 5 minutes of clock skew. A token issued 3 minutes in the future is accepted; one
        // issued 10 minutes ahead is rejected.
        if (payload.IssuedAt > now.AddMinutes(5))
        {
            return MasterTokenValidationResult.Invalid($"Token ist erst ab {payload.IssuedAt:yyyy-MM-dd HH:mm} UTC gültig (Systemzeit prüfen).");
        }

        return MasterTokenValidationResult.Active(payload, payload.ExpiresAt - now);
    }

    /// <summary>
    /// Converts URL-safe Base64 to standard Base64 and restores the stripped padding, so
    /// Convert.FromBase64String accepts it.
    /// </summary>
    private static byte[] Base64UrlDecode(string input)
    {
        string padded = input.Replace('-', '+').Replace('_', '/');
        // Example: "abc" (length 3) becomes "abc=". Input whose length is already divisible by 4
        // passes unchanged. Remainder 1 is left for FromBase64String to reject.
        switch (padded.Length % 4)
        {
            case 2: padded += "=="; break;
            case 3: padded += "="; break;
        }
        return Convert.FromBase64String(padded);
    }
}

/// <summary>Payload eines Master-Bypass-Tokens (JSON, vor Base64URL-Encoding).</summary>
public sealed class MasterTokenPayload
{
    [System.Text.Json.Serialization.JsonPropertyName("tenant")]
    public string? Tenant { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("issuedAt")]
    public DateTimeOffset IssuedAt { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>
    /// Purpose, Scopes and Audit are carried into the result, but Validate does not check them.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("purpose")]
    public string? Purpose { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("scopes")]
    public IReadOnlyList<string>? Scopes { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("audit")]
    public string? Audit { get; init; }
}

/// <summary>Ergebnis der Token-Validierung — Status plus Hintergrund (Payload bei Erfolg, Restlaufzeit). Read-only, aus dem Token abgeleitet.</summary>
public sealed record MasterTokenValidationResult(
    MasterTokenStatus Status,
    string Message,
    MasterTokenPayload? Payload,
    DateTimeOffset? ExpiresAt,
    TimeSpan? RemainingLifetime)
{
    /// <summary>
    /// Only Active counts here. An Expired result still has a payload, but IsActive is false.
    /// </summary>
    public bool IsActive => Status == MasterTokenStatus.Active;

    public static MasterTokenValidationResult None() => new(MasterTokenStatus.None, "Kein Master-Bypass-Token konfiguriert.", null, null, null);

    public static MasterTokenValidationResult Active(MasterTokenPayload payload, TimeSpan remaining)
    {
        // The message shows ExpiresAt in the machine's local time. The ExpiresAt and
        // RemainingLifetime fields keep the unconverted values.
        return new MasterTokenValidationResult(
            MasterTokenStatus.Active,
            $"Notfall-Bypass aktiv (Tenant {payload.Tenant}, gültig bis {payload.ExpiresAt.LocalDateTime:dd.MM.yyyy HH:mm}).",
            payload,
            payload.ExpiresAt,
            remaining);
    }

    /// <summary>
    /// RemainingLifetime is null for expired tokens. The age is shown with one decimal, so 36 hours
    /// reads as 1.5 days.
    /// </summary>
    public static MasterTokenValidationResult Expired(MasterTokenPayload payload, TimeSpan ago)
        => new(MasterTokenStatus.Expired, $"Master-Bypass-Token ist seit {ago.TotalDays:0.0} Tagen abgelaufen ({payload.ExpiresAt.LocalDateTime:dd.MM.yyyy HH:mm}).", payload, payload.ExpiresAt, null);

    /// <summary>
    /// Neither None nor Invalid carries a payload or an expiry, so consumers must check Status
    /// before reading those fields.
    /// </summary>
    public static MasterTokenValidationResult Invalid(string reason)
        => new(MasterTokenStatus.Invalid, reason, null, null, null);
}
