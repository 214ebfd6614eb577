/*
 * Lists the local UI themes and maps any theme id that is not listed, including null, to the
 * default id.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>A selectable local UI theme.</summary>
public sealed record UiThemeOption(string Id, string Label);

public static class UiThemeCatalog
{
    /// <summary>Identifier of the theme applied when nothing is configured.</summary>
    public const string Default = "galsaza";

    public static readonly IReadOnlyList<UiThemeOption> Themes = new[]
    {
        new UiThemeOption("galsaza", "GALSAZA Standard"),
        new UiThemeOption("graphite", "Graphit"),
        new UiThemeOption("emerald", "Smaragd"),
        new UiThemeOption("midnight", "Mitternacht"),
    };

    /// <summary>
    /// Ids are compared exactly, so case matters.
    /// </summary>
    public static bool IsValid(string? id) =>
        id is not null && Themes.Any(t => t.Id == id);

    /// <summary>
    /// An id that is not listed becomes Default.
    /// </summary>
    public static string Normalize(string? id) => IsValid(id) ? id! : Default;
}
