/*
 * Maps Swiss dialing prefixes, written without the leading zero, to German-language descriptions
 * of regions or service types. Two-digit geographic codes and three-digit service codes share one
 * read-only lookup table.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch.AreaCodes;

/// <summary>
/// Offizielle Vorwahlen der Schweiz (Swisscom). Enthält sowohl die zweistellige
/// Geografie- als auch die 3-stellige Dienste-/800-Ebene.
/// </summary>
public static class SwissAreaCodeData
{
    /// <summary>
    /// Keys use ordinal comparison, so a lookup needs the exact digit string. Two-digit and
    /// three-digit keys cannot collide because their lengths differ: "80" finds nothing, and only
    /// "800" matches. The caller therefore chooses which prefix length to try.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Codes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["21"] = "Lausanne / Waadt",
        ["22"] = "Genf",
        ["24"] = "Yverdon / Aigle",
        ["26"] = "Freiburg / Fribourg",
        ["27"] = "Sitten / Wallis",
        ["31"] = "Bern",
        ["32"] = "Biel / Jura",
        ["33"] = "Thun / Berner Oberland",
        ["34"] = "Burgdorf / Emmental",
        ["41"] = "Luzern / Zentralschweiz",
        ["43"] = "Zürich (Overlay)",
        ["44"] = "Zürich",
        ["52"] = "Winterthur / Schaffhausen",
        ["55"] = "Rapperswil / Gaster / Glarus Nord",
        ["56"] = "Baden / Aargau Ost",
        ["61"] = "Basel",
        ["62"] = "Olten / Aargau West",
        ["71"] = "St. Gallen / Thurgau / Appenzell",
        ["81"] = "Chur / Graubünden / Glarus",
        ["91"] = "Lugano / Tessin",
        // 800-Ebene / Dienste
        ["800"] = "Schweiz — Kostenlose Servicenummer",
        ["840"] = "Schweiz — Geteilte Kosten",
        ["842"] = "Schweiz — Geteilte Kosten",
        ["844"] = "Schweiz — Geteilte Kosten",
        ["848"] = "Schweiz — Geteilte Kosten",
        ["900"] = "Schweiz — Premium-Dienst",
        ["901"] = "Schweiz — Premium-Dienst",
        ["906"] = "Schweiz — Premium-Dienst",
    };
}
