namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// Payload fuer den Theme-Umschalter in der lokalen Oberflaeche.
/// </summary>
public sealed record UiThemeUpdateRequest(string? Theme);
