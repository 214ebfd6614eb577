/*
 * Settings record for one contact source. It defaults to priority 100, a 30-minute sync interval
 * and 250 max items, and Enabled defaults to false.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record ContactSourceProfile
{
    public string Id { get; init; } = string.Empty;

    public string SourceType { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public bool Enabled { get; init; }

    public int Priority { get; init; } = 100;

    public int SyncIntervalMinutes { get; init; } = 30;

    public int MaxItems { get; init; } = 250;

    public string Query { get; init; } = string.Empty;

    public string PhoneFormatProfile { get; init; } = string.Empty;

    public string DefaultCountryCode { get; init; } = string.Empty;

    /// <summary>
    /// Option keys compare case-insensitively, so "Host" and "host" reach the same entry.
    /// </summary>
    public IDictionary<string, string> Options { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
