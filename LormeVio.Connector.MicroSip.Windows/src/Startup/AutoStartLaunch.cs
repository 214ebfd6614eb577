/*
 * Recognizes the command-line markers for automatic and restart launches, and decides from a JSON
 * settings file whether starting with the user session is enabled. Marker checks ignore case. The
 * settings check defaults to enabled whenever the file is missing or unreadable, or has no
 * explicit setting.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LormeVio.Connector.MicroSip.Windows.Startup;

internal static class AutoStartLaunch
{
    public const string Argument = "--autostart";
    public const string UpdateRestartArgument = "--update-restart";
    public const string SelfRestartArgument = "--self-restart";

    public static bool IsArgument(string? arg) =>
        string.Equals(arg, Argument, StringComparison.OrdinalIgnoreCase);

    public static bool IsUpdateRestartArgument(string? arg) =>
        string.Equals(arg, UpdateRestartArgument, StringComparison.OrdinalIgnoreCase);

    public static bool IsSelfRestartArgument(string? arg) =>
        string.Equals(arg, SelfRestartArgument, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for any of the three markers; null or unrelated text gives false.
    /// </summary>
    public static bool IsAnyLaunchMarker(string? arg) =>
        IsArgument(arg) || IsUpdateRestartArgument(arg) || IsSelfRestartArgument(arg);

    public static bool IsEnabledForUser(string? settingsFilePath)
    {
        try
        {
            // A null path also lands here, since File.Exists returns false for null.
            if (!File.Exists(settingsFilePath))
            {
                return true;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(settingsFilePath));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return true;
            }

            // Starts at the root so a flat file works; the first object-valued "settings"
            // property, matched in any case, replaces it.
            var settingsElement = document.RootElement;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "settings", StringComparison.OrdinalIgnoreCase) &&
                    property.Value.ValueKind == JsonValueKind.Object)
                {
                    settingsElement = property.Value;
                    break;
                }
            }

            foreach (var property in settingsElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "runOnStartup", StringComparison.OrdinalIgnoreCase))
                {
                    // Only a JSON false disables: "false" as a string, 0 or null all return true.
                    return property.Value.ValueKind != JsonValueKind.False;
                }
            }

            return true;
        }
        catch
        {
            // Malformed JSON or a read error counts as enabled.
            return true;
        }
    }
}
