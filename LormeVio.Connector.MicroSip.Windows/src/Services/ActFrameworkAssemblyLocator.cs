namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Finds the CRM's framework assembly (Act.Framework.dll) that the SDK path loads. A configured
/// path wins; it may name the file or its folder. Without one, the usual install folders are
/// searched.
/// </summary>
internal static class ActFrameworkAssemblyLocator
{
    public const string AssemblyFileName = "Act.Framework.dll";

    public static string NormalizeAssemblyPath(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath.Trim();
        }

        return FindDetectedAssemblyPath();
    }

    /// <summary>
    /// Unlike the PAD file, the assembly is required: nothing configured and nothing detected is an
    /// error.
    /// </summary>
    public static bool TryResolveAssemblyPath(string? configuredPath, out string resolvedPath, out string error)
    {
        var path = NormalizeAssemblyPath(configuredPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            resolvedPath = string.Empty;
            error = "ACT! SDK-Assembly ist nicht konfiguriert und wurde in den ACT!-Installationsordnern nicht gefunden.";
            return false;
        }

        // A folder is accepted in place of the file and resolved to the assembly inside it.
        if (Directory.Exists(path))
        {
            path = Path.Combine(path, AssemblyFileName);
        }

        if (!File.Exists(path))
        {
            resolvedPath = path;
            error = $"ACT! SDK-Assembly wurde nicht gefunden: {path}";
            return false;
        }

        resolvedPath = Path.GetFullPath(path);
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns the first existing assembly of the candidate folders, or an empty string.
    /// </summary>
    internal static string FindDetectedAssemblyPath(
        string? programFiles = null,
        string? programFilesX86 = null)
    {
        foreach (var directory in BuildCandidateDirectories(programFiles, programFilesX86))
        {
            var candidate = Path.Combine(directory, AssemblyFileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Order is Program Files, then Program Files (x86); blank bases and duplicates are skipped.
    /// </summary>
    internal static IReadOnlyList<string> BuildCandidateDirectories(
        string? programFiles = null,
        string? programFilesX86 = null)
    {
        var dirs = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var programBase in new[]
        {
            programFiles ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            programFilesX86 ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        })
        {
            if (string.IsNullOrWhiteSpace(programBase))
            {
                continue;
            }

            var installDir = Path.Combine(programBase, "ACT", "Act for Windows");
            if (seen.Add(installDir))
            {
                dirs.Add(installDir);
            }
        }

        return dirs;
    }
}
