/*
 * Finds an ACT! PAD file and reads its connection details. A configured path is trimmed and used
 * as given. Without one, the code looks in the "ACT\ACT Data\Databases" folder under the user's
 * Documents and then under the public Documents, and takes the first PAD file it finds.
 * TryResolveConnectionInfo loads that file as XML and copies the root element's attributes into an
 * ActPadConnectionInfo.
 */
using System.Xml.Linq;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Each string holds a trimmed attribute value from the PAD root element, and any missing attribute
/// becomes an empty string rather than null.
/// </summary>
internal sealed record ActPadConnectionInfo(
    string PadFilePath,
    string DatabaseName,
    string Host,
    string Location,
    string Type);

internal static class ActPadFileLocator
{
    /// <summary>
    /// Picks the path the same way as TryResolveConnectionInfo but never opens the file, and it can
    /// return an empty string when nothing is configured or detected.
    /// </summary>
    public static string NormalizePadFilePath(string configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath.Trim();
        }

        return FindDetectedPadFilePath();
    }

    public static bool TryResolveConnectionInfo(
        string configuredPath,
        out ActPadConnectionInfo? connectionInfo,
        out string error)
    {
        var padFilePath = string.IsNullOrWhiteSpace(configuredPath)
            ? FindDetectedPadFilePath()
            : configuredPath.Trim();

        // Having no PAD file at all is not treated as an error: the method returns true with null
        // info and an empty error, so callers must check connectionInfo for null.
        if (string.IsNullOrWhiteSpace(padFilePath))
        {
            connectionInfo = null;
            error = string.Empty;
            return true;
        }

        if (!File.Exists(padFilePath))
        {
            connectionInfo = null;
            error = $"ACT! PAD-Datei wurde nicht gefunden: {padFilePath}";
            return false;
        }

        try
        {
            var document = XDocument.Load(padFilePath, LoadOptions.None);
            var root = document.Root;
            // Only the local name is compared, ignoring case, so an XML namespace on the root does
            // not cause a rejection.
            if (root is null || !string.Equals(root.Name.LocalName, "ACTDatabase", StringComparison.OrdinalIgnoreCase))
            {
                connectionInfo = null;
                error = $"ACT! PAD-Datei hat ein unerwartetes Format: {padFilePath}";
                return false;
            }

            connectionInfo = new ActPadConnectionInfo(
                padFilePath,
                root.Attribute("name")?.Value?.Trim() ?? string.Empty,
                root.Attribute("host")?.Value?.Trim() ?? string.Empty,
                root.Attribute("location")?.Value?.Trim() ?? string.Empty,
                root.Attribute("type")?.Value?.Trim() ?? string.Empty);
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // Parse and IO failures are reported only through the return value and the message, so
            // no exception leaves the method.
            connectionInfo = null;
            error = $"ACT! PAD-Datei konnte nicht gelesen werden: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Sucht automatisch in den gängigen ACT!-Datenbankverzeichnissen.
    /// Gibt den ersten gefundenen Pfad zurück, oder einen leeren String falls keiner gefunden wird.
    /// </summary>
    internal static string FindDetectedPadFilePath(
        string? myDocuments = null,
        string? publicDocuments = null)
    {
        // Directories are tried in order, so a PAD file in the user's Documents wins over one in
        // the public Documents.
        foreach (var directory in BuildCandidateDirectories(myDocuments, publicDocuments))
        {
            if (!Directory.Exists(directory))
                continue;

            // Sorting makes the choice independent of enumeration order: with "Sales.PAD" and
            // "demo.PAD" present, "demo.PAD" is returned.
            var first = Directory
                .EnumerateFiles(directory, "*.PAD", SearchOption.TopDirectoryOnly)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(first))
                return first;
        }

        return string.Empty;
    }

    internal static IReadOnlyList<string> BuildCandidateDirectories(
        string? myDocuments = null,
        string? publicDocuments = null)
    {
        var dirs = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var docsBase in new[]
        {
            myDocuments ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            publicDocuments ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)
        })
        {
            // A blank base folder would give a relative path, so it is skipped.
            if (string.IsNullOrWhiteSpace(docsBase))
                continue;

            var dbDir = Path.Combine(docsBase, "ACT", "ACT Data", "Databases");
            // When both bases resolve to the same folder, ignoring case, it is listed once.
            if (seen.Add(dbDir))
                dirs.Add(dbDir);
        }

        return dirs;
    }
}
