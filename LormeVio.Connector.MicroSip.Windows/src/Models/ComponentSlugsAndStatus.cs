/*
 * Fixed string identifiers: kebab-case slugs naming the installable components, and lowercase
 * German words for each component's install state.
 */
using System.Text.Json.Serialization;

namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Komponenten-Slugs der installierten Komponenten.
/// </summary>
public static class ComponentSlugs
{
    public const string LormeVioBridge = "lormevio-bridge";
    public const string MicroSipPortable = "microsip-portable";
    public const string ActPlugin = "act-plugin";
    public const string WebView2Runtime = "webview2-runtime";
    public const string VirtualAudioAdapter = "virtual-audio-adapter";
    public const string ActDesktop = "act-desktop";
    public const string DotnetRuntime = "dotnet-runtime";
}

/// <summary>Status-Werte (deutsch, stabil gehalten).</summary>
public static class ComponentStatus
{
    /// <summary>
    /// Matching against these status values must be exact, including the umlaut in the
    /// update-available value, since they are plain string constants.
    /// </summary>
    public const string Current = "aktuell";
    public const string UpdateAvailable = "update-verfügbar";
    public const string NotInstalled = "nicht-installiert";
    public const string Unknown = "unbekannt";
}
