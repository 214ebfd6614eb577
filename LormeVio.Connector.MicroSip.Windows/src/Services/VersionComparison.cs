namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>Vergleicht Versions-Strings des Update-Manifests mit der installierten Version.</summary>
public static class VersionComparison
{
    public static bool IsNewerVersion(string? latestVersionString, string? currentVersionString)
    {
        if (string.IsNullOrWhiteSpace(latestVersionString))
        {
            return false;
        }

        // An unparsable manifest version never counts as newer, so a malformed manifest never
        // offers an update.
        if (!Version.TryParse(latestVersionString.Trim(), out var latest))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(currentVersionString)
            || !Version.TryParse(currentVersionString.Trim(), out var current))
        {
            // Ohne parsbare Installationsversion gilt jede gültige Manifest-Version als "größer".
            return true;
        }

        // System.Version compares component by component, and a missing component ranks lower, so
        // "1.2" is older than "1.2.0".
        return latest > current;
    }
}
