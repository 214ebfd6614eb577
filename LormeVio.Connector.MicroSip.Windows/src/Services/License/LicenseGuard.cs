/*
 * Turns the portal check results, the master-bypass check and cached last-known values into one
 * LicenseState. Evaluate delegates to EvaluateCore, which works through a fixed priority order:
 * bypass, then missing key or tenant, then a rejected or expired key, then an unknown tenant, then
 * the live subscription state, and finally the offline grace window measured from the last
 * positive check. ResolveOnlineSignal picks the live state and prefers the connector-self result
 * over the tenant lookup. Every blocking result goes through Blocked, which falls back to cached
 * values.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services.HC24MasterBypass;

namespace LormeVio.Connector.MicroSip.Windows.Services.License;

/// <summary>
/// Self and Lookup may be null. The three trailing fields hold cached values, which feed the
/// offline grace check and act as fallbacks in blocked and bypass results.
/// </summary>
public sealed record LicenseEvaluationInput(
    bool HasApiKey,
    string? TenantIdentifier,
    MasterTokenValidationResult Bypass,
    ConnectorSelfFetchResult? Self,
    PortalTenantSubscriptionLookupResult? Lookup,
    DateTimeOffset? LastPositiveCheckAt,
    string? LastKnownSubscriptionState,
    DateTimeOffset? LastKnownTrialEndsAt);

public static class LicenseStateEvaluator
{
    /// <summary>Maximale Zeit, in der eine gültige Lizenz noch genutzt werden darf,
    /// obwohl das Portal nicht erreichbar ist.</summary>
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    public static LicenseState Evaluate(LicenseEvaluationInput input, DateTimeOffset now)
    {
        var state = EvaluateCore(input, now);
        // The checkout and trial-extension fields come only from a lookup that succeeded and found
        // the tenant. In every other case they are overwritten with null, whatever EvaluateCore
        // produced.
        var activePlan = (input.Lookup is { Success: true, Exists: true }) ? input.Lookup : null;
        return state with
        {
            CheckoutUrl = activePlan?.CheckoutUrl,
            TrialExtensionAvailable = activePlan?.TrialExtensionAvailable,
            TrialExtensionNextAt = activePlan?.TrialExtensionNextAt,
        };
    }

    private static LicenseState EvaluateCore(LicenseEvaluationInput input, DateTimeOffset now)
    {
        // A whitespace-only identifier counts as missing, and a kept value is trimmed, so " abc "
        // appears as "abc" in the state and in the messages.
        var tenant = string.IsNullOrWhiteSpace(input.TenantIdentifier) ? null : input.TenantIdentifier!.Trim();

        // 1. GALSAZA-Master-Bypass — umgeht Portal-Key und -Abo
        if (input.Bypass.IsActive)
        {
            // The bypass is checked before the key, so it applies even without a key or tenant.
            // The result is not marked blocked and carries no grace end.
            return new LicenseState(LicenseStatus.MasterBypass, false, input.Bypass.Message,
                input.LastKnownSubscriptionState, input.LastKnownTrialEndsAt,
                input.LastPositiveCheckAt, null,
                false, "bypass", now, tenant);
        }

        // 2. Kein API-Key hinterlegt → Setup nötig
        if (!input.HasApiKey || tenant is null)
        {
            return Blocked(LicenseStatus.KeyMissing,
                "Es ist kein Portal-API-Key hinterlegt. Bitte den Einrichtungsassistenten ausführen oder den Key in den Einstellungen eintragen.",
                input, now, tenant, source: "settings");
        }

        // 3. Key wird vom Portal als ungültig abgelehnt
        if (input.Self is { KeyValid: false })
        {
            return Blocked(LicenseStatus.KeyInvalid,
                "Das Portal lehnt den hinterlegten API-Key ab. Bitte im Einrichtungsassistenten einen neuen Key beantragen.",
                input, now, tenant, source: "connector-self");
        }

        // 4. Key abgelaufen
        if (input.Self is { Success: true, Data.ExpiresAt: { } keyExpiresAt } && keyExpiresAt < now)
        {
            return Blocked(LicenseStatus.KeyInvalid,
                $"Der API-Key ist am {keyExpiresAt.ToLocalTime():dd.MM.yyyy} abgelaufen. Bitte einen neuen Key beantragen.",
                input, now, tenant, source: "connector-self");
        }

        // 5. Mandant vom Portal nicht gefunden → das konfigurierte Kürzel existiert nicht
        if (input.Lookup is { Success: true, Exists: false }
            && input.Self is not { Success: true, Data.SubscriptionState: not null and not "" })
        {
            return Blocked(LicenseStatus.NoSubscription,
                $"Das GALSAZA-Portal kennt das Mandanten-Kürzel „{tenant}“ nicht. Bitte das Kürzel in den Einstellungen prüfen oder beim GALSAZA-Support anlegen lassen.",
                input, now, tenant, source: "tenant-lookup");
        }

        // 6. Online-Auswertung (bevorzugt connector-self, sonst tenant-lookup)
        var (state, expiresAt, source) = ResolveOnlineSignal(input);

        // A null state means neither source gave a usable state. A state matching none of the four
        // cases also falls through the switch to the offline cache logic below.
        if (state is not null)
        {
            switch (state)
            {
                case PortalSubscriptionStates.Active:
                    // A live Active or Trial result records now as the last positive check and
                    // sets the grace end seven days later. For example, a check at 10:00 on day 1
                    // stays valid offline until 10:00 on day 8.
                    return new LicenseState(LicenseStatus.Active, false, "Lizenz aktiv.",
                        state, expiresAt, now, now + OfflineGrace, false, source, now, tenant);

                case PortalSubscriptionStates.Trial:
                    // A trial whose end has passed is blocked as Expired even though the portal
                    // still reports trial. A trial without an end date stays valid.
                    if (expiresAt is { } trialEnds && trialEnds < now)
                    {
                        return Blocked(LicenseStatus.Expired,
                            $"Die Testphase ist am {trialEnds.ToLocalTime():dd.MM.yyyy} abgelaufen. Bitte ein Abo im GALSAZA-Portal abschließen.",
                            input, now, tenant, source, state, expiresAt);
                    }
                    return new LicenseState(LicenseStatus.Trial, false,
                        expiresAt is { } trialUntil
                            ? $"Testphase aktiv bis {trialUntil.ToLocalTime():dd.MM.yyyy}."
                            : "Testphase aktiv.",
                        state, expiresAt, now, now + OfflineGrace, false, source, now, tenant);

                case PortalSubscriptionStates.Expired:
                    return Blocked(LicenseStatus.Expired,
                        "Das Abo bzw. die Testphase ist abgelaufen. Bitte ein Abo im GALSAZA-Portal abschließen.",
                        input, now, tenant, source, state, expiresAt);

                case PortalSubscriptionStates.None:
                    return Blocked(LicenseStatus.NoSubscription,
                        "Für diesen Mandanten ist kein LormeVio-Abo aktiv. Bitte im Einrichtungsassistenten die Testphase aktivieren oder ein Abo abschließen.",
                        input, now, tenant, source, state, expiresAt);
            }
        }

        // 7. Portal nicht erreichbar (oder keine verwertbaren Daten) → Offline-Frist
        if (input.LastPositiveCheckAt is { } lastPositive)
        {
            // The bound is inclusive: with a positive check at noon, evaluating at exactly noon
            // seven days later still passes.
            var until = lastPositive + OfflineGrace;
            if (now <= until)
            {
                // The cached state is compared case-insensitively. Any cached state other than
                // trial, including null, is treated as Active within the grace window.
                var wasTrial = string.Equals(input.LastKnownSubscriptionState, PortalSubscriptionStates.Trial, StringComparison.OrdinalIgnoreCase);
                // A cached trial end in the past blocks even offline, so the grace window cannot
                // extend a trial.
                if (wasTrial && input.LastKnownTrialEndsAt is { } knownTrialEnds && knownTrialEnds < now)
                {
                    return Blocked(LicenseStatus.Expired,
                        $"Die Testphase ist am {knownTrialEnds.ToLocalTime():dd.MM.yyyy} abgelaufen. Bitte ein Abo im GALSAZA-Portal abschließen.",
                        input, now, tenant, "cache", input.LastKnownSubscriptionState, input.LastKnownTrialEndsAt);
                }

                // The result keeps the original last-positive time rather than now, so repeated
                // offline evaluations never push the grace end forward. The true flag and the
                // "cache" source mark it as offline.
                return new LicenseState(
                    wasTrial ? LicenseStatus.Trial : LicenseStatus.Active,
                    false,
                    $"Portal derzeit nicht erreichbar — Lizenz gilt noch bis {until.ToLocalTime():dd.MM.yyyy, HH:mm} Uhr (Offline-Frist).",
                    input.LastKnownSubscriptionState, input.LastKnownTrialEndsAt,
                    lastPositive, until, true, "cache", now, tenant);
            }

            // Once the grace window has passed, the license blocks. The message prints
            // OfflineGrace as whole days, here 7.
            return Blocked(LicenseStatus.OfflineGraceExpired,
                $"Das Portal war seit {lastPositive.ToLocalTime():dd.MM.yyyy} nicht erreichbar — die Offline-Frist von {OfflineGrace.TotalDays:0} Tagen ist überschritten. Bitte Internet-Verbindung prüfen.",
                input, now, tenant, "cache", input.LastKnownSubscriptionState, input.LastKnownTrialEndsAt);
        }

        // Without any earlier positive check there is nothing to fall back on, so a run with no
        // usable portal data blocks.
        return Blocked(LicenseStatus.PortalUnavailable,
            "Die Lizenz konnte noch nicht gegen das GALSAZA-Portal geprüft werden. Bitte Internet-Verbindung prüfen und erneut versuchen.",
            input, now, tenant, source: "none");
    }

    /// <summary>
    /// Connector-self wins whenever it succeeded with a non-blank state. Its trial end arrives as
    /// text and goes through ParseDate, while the lookup already carries a DateTimeOffset.
    /// </summary>
    private static (string? State, DateTimeOffset? ExpiresAt, string Source) ResolveOnlineSignal(LicenseEvaluationInput input)
    {
        if (input.Self is { Success: true, Data: { } self } && !string.IsNullOrWhiteSpace(self.SubscriptionState))
        {
            return (Normalize(self.SubscriptionState!), ParseDate(self.TrialEndsAt), "connector-self");
        }

        if (input.Lookup is { Success: true, Exists: true } lookup && !string.IsNullOrWhiteSpace(lookup.SubscriptionState))
        {
            return (Normalize(lookup.SubscriptionState!), lookup.TrialEndsAt, "tenant-lookup");
        }

        return (null, null, "none");
    }

    /// <summary>
    /// Trimming and lower-casing keep casing and surrounding spaces from affecting the switch
    /// against the state constants.
    /// </summary>
    private static string Normalize(string value) => value.Trim().ToLowerInvariant();

    public static DateTimeOffset? ParseDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // Text without an offset is read as UTC because of AssumeUniversal, so a date-only string
        // becomes midnight UTC of that day. Unparseable text yields null, which the trial case
        // treats as having no end date.
        return DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static LicenseState Blocked(LicenseStatus status, string message, LicenseEvaluationInput input,
        DateTimeOffset now, string? tenant, string source, string? subscriptionState = null, DateTimeOffset? trialEndsAt = null)
    {
        // Blocked results never carry a grace end and are never flagged offline. A null state or
        // trial-end argument falls back to the cached value, so a live Expired result without a
        // date still reports the cached trial end.
        return new LicenseState(status, true, message,
            subscriptionState ?? input.LastKnownSubscriptionState,
            trialEndsAt ?? input.LastKnownTrialEndsAt,
            input.LastPositiveCheckAt, null, false, source, now, tenant);
    }
}
