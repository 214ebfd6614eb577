namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// The contact directory sources a sync can be set to, and the one list of other spellings that
/// name them. ContactSourceProfileResolver and the settings normalisation both read it.
/// </summary>
public static class ContactDirectorySourceModes
{
    public const string Auto = "auto";
    public const string Portal = "portal";
    public const string ActSdk = "act-sdk";
    public const string ActWebApi = "act-webapi";
    public const string Outlook = "outlook";
    public const string Google = "google";

    private static readonly IReadOnlyDictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["actsdk"] = ActSdk,
        ["actframework"] = ActSdk,
        ["actwebapi"] = ActWebApi,
        ["act_web"] = ActWebApi,
        ["actweb"] = ActWebApi,
    };

    private static readonly HashSet<string> Selectable = [Auto, Portal, ActSdk, ActWebApi, Outlook, Google];

    /// <summary>
    /// Lower-cases and trims, then maps the known aliases onto their source; any other value
    /// passes through unchanged.
    /// </summary>
    public static string NormalizeSourceType(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return Aliases.TryGetValue(normalized, out var source) ? source : normalized;
    }

    /// <summary>
    /// The stored sync source: an unknown or blank value becomes "auto", and "auto" means the
    /// portal once a tenant is set, because the portal directory is then the one source every
    /// connector can reach. Without a tenant "auto" stays, which syncs no source.
    /// </summary>
    public static string NormalizeSelection(string? source, string? tenantIdentifier)
    {
        var normalized = NormalizeSourceType(source);
        if (!Selectable.Contains(normalized))
        {
            normalized = Auto;
        }

        return normalized == Auto && !string.IsNullOrWhiteSpace(tenantIdentifier)
            ? Portal
            : normalized;
    }
}
