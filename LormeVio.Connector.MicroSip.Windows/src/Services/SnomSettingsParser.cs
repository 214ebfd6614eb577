/*
 * Turns a Snom settings XML string into a MicroSip profile import snapshot. Every child of the
 * root's phone-settings element is grouped by its integer idx attribute, in ascending idx order.
 * One profile is then built for each group that has both a user_name and a user_host; other groups
 * are skipped. Failures come back as a result with a null snapshot and an error message rather
 * than an exception. On success the first built profile is made the active one, and the number of
 * groups with a non-empty password is reported, while every profile's password stays empty.
 */
using System.Xml.Linq;
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Liest Snom-Settings-XML-Dateien und übersetzt die enthaltenen
/// SIP-Identitäten in das MicroSip-Profil-Schema.
///
/// Mapping (Snom-XML-Schlüssel -&gt; MicroSip-Profil):
/// <list type="bullet">
///   <item><c>user_name</c> -&gt; SIP-Benutzername</item>
///   <item><c>user_pass</c> -&gt; wird nur gezählt, das Passwort wird nicht übernommen</item>
///   <item><c>user_pname</c> -&gt; Auth-ID (falls gesetzt, sonst = user_name)</item>
///   <item><c>user_realname</c> -&gt; Anzeigename (falls gesetzt, sonst "Snom " + user_name)</item>
///   <item><c>user_host</c> -&gt; Registrar / SIP-Server</item>
///   <item><c>user_outbound</c> -&gt; SIP-Proxy (Outbound-Server)</item>
///   <item><c>idx</c> -&gt; Gruppierung der Werte je SIP-Identität</item>
/// </list>
/// </summary>
public static class SnomSettingsParser
{
    /// <summary>Ergebnis des Parsers: der Snapshot plus etwaige Hinweise/Fehler.</summary>
    public sealed record SnomSettingsParseResult(
        MicroSipProfileImportSnapshot? Snapshot,
        int PasswordProfileCount,
        string? Error);

    public static SnomSettingsParseResult Parse(string xmlContent)
    {
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            return new SnomSettingsParseResult(null, 0, "Die Snom-Settings-Datei ist leer.");
        }

        XDocument document;
        try
        {
            document = XDocument.Parse(xmlContent);
        }
        catch (System.Xml.XmlException ex)
        {
            // Only XmlException is turned into an error result here; any other exception from
            // parsing is not caught.
            return new SnomSettingsParseResult(null, 0, "Die Datei ist kein gültiges Snom-Settings-XML: " + ex.Message);
        }

        // phone-settings must be a direct child of the root element; a section nested deeper is
        // not found and gives the error below.
        var phoneSettings = document.Root?.Element("phone-settings");
        if (phoneSettings == null)
        {
            return new SnomSettingsParseResult(null, 0,
                "Kein <phone-settings>-Abschnitt gefunden — ist das wirklich eine Snom-Settings-Datei?");
        }

        // Pro idx alle Werte sammeln. Das SortedDictionary hält die SIP-Identitäten
        // in deterministischer Reihenfolge.
        var accountData = new SortedDictionary<int, Dictionary<string, string>>();
        foreach (var element in phoneSettings.Elements())
        {
            string? idxText = element.Attribute("idx")?.Value;
            // Elements without an idx, or whose idx is not an integer, are ignored.
            if (!string.IsNullOrWhiteSpace(idxText) && int.TryParse(idxText, out var idx))
            {
                if (!accountData.TryGetValue(idx, out var entry))
                {
                    // The case-insensitive comparer makes the later user_name, user_host and other
                    // lookups match keys in any casing.
                    entry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    accountData[idx] = entry;
                }
                // If the same key appears twice for one idx, the later element overwrites the
                // earlier one.
                entry[element.Name.LocalName] = element.Value.Trim();
            }
        }

        // Profile aufbauen — ein Profil pro SIP-Identität, die einen User-Namen und einen Host hat.
        var profiles = new List<MicroSipProfileSettings>();
        int passwordCount = 0;
        // Counts only the profiles actually built, so AccountId is gapless and 1-based. For
        // example, valid idx 1 and 3 with idx 2 skipped give AccountIds 1 and 2.
        int overallIndex = 0;
        foreach (var (idx, entry) in accountData)
        {
            string sipUser = entry.GetValueOrDefault("user_name") ?? "";
            string sipHost = entry.GetValueOrDefault("user_host") ?? "";
            if (string.IsNullOrWhiteSpace(sipUser) || string.IsNullOrWhiteSpace(sipHost))
            {
                continue;
            }

            // This runs after the skip check, so passwords are counted only for identities that
            // become profiles.
            if (!string.IsNullOrWhiteSpace(entry.GetValueOrDefault("user_pass")))
            {
                passwordCount++;
            }

            overallIndex++;
            string? sipAuthId = entry.GetValueOrDefault("user_pname");
            string? displayName = entry.GetValueOrDefault("user_realname");
            string? outbound = entry.GetValueOrDefault("user_outbound");

            var (sipProviderPresetId, sipProvider) = MicroSipConfigurationService.DetectImportPreset(
                sipHost, sipHost, displayNameFallback: "Telefonanlage (Snom-Import)");

            // SipProxy falls back to the host, SipAuthId to the user name, and the display name to
            // "Snom " plus the user name. Transport is fixed to udp.
            profiles.Add(new MicroSipProfileSettings
            {
                ProfileId = MicroSipConfigurationService.BuildImportedProfileId(overallIndex, sipProvider, sipUser, sipHost),
                AccountId = overallIndex,
                SipProvider = sipProvider,
                SipProviderPresetId = sipProviderPresetId,
                SipServer = sipHost,
                SipDomain = sipHost,
                SipProxy = string.IsNullOrWhiteSpace(outbound) ? sipHost : outbound!,
                SipUsername = sipUser,
                SipAuthId = string.IsNullOrWhiteSpace(sipAuthId) ? sipUser : sipAuthId!,
                SipPassword = string.Empty,
                SipDisplayName = string.IsNullOrWhiteSpace(displayName) ? "Snom " + sipUser : displayName!,
                SipTransport = "udp",
                SipVoicemailNumber = string.Empty,
            });
        }

        // Reached when no idx group had both a user name and a host, including when no element
        // carried a usable idx.
        if (profiles.Count == 0)
        {
            return new SnomSettingsParseResult(
                null,
                0,
                "In der Snom-Settings-Datei wurde keine SIP-Identität mit Benutzername und Registrar gefunden.");
        }

        // The active profile is the one from the lowest usable idx, because accountData is sorted
        // by idx.
        var snapshot = new MicroSipProfileImportSnapshot
        {
            ConfigurationPath = "Snom-Settings-XML",
            ActiveProfileId = profiles[0].ProfileId,
            Profiles = profiles,
        };

        return new SnomSettingsParseResult(snapshot, passwordCount, null);
    }
}
