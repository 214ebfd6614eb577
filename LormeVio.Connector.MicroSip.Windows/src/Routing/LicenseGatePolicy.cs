namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// Paths that stay reachable while the licence is blocked: only what a blocked user needs to become
/// licensed again (the UI, the licence routes, reading and saving settings, status, provisioning and
/// the terms). Development unlocks nothing more, so a blocked bridge behaves the same everywhere.
/// </summary>
public static class LicenseGatePolicy
{
    private static readonly string[] ExemptPrefixes =
    [
        "/app",
        "/api/license",
        "/api/provisioning",
    ];

    private static readonly string[] ExemptPaths =
    [
        "/api/config",
        "/api/status",
        "/api/status/quick",
        "/api/actions/accept-terms",
    ];

    public static bool IsExempt(string? path, bool isDevelopment)
    {
        var normalized = string.IsNullOrEmpty(path) ? "/" : path.TrimEnd('/');
        if (normalized.Length == 0)
        {
            normalized = "/";
        }

        return ExemptPaths.Contains(normalized, StringComparer.OrdinalIgnoreCase)
               || ExemptPrefixes.Any(prefix =>
                   normalized.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                   || normalized.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase));
    }
}
