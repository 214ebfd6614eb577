/*
 * Models MicroSIP call history: each entry records one call's timestamps, party, direction and
 * duration, and the snapshot pairs the entries with an action result and a configuration path.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MicroSipCallHistoryEntry
{
    public string CallId { get; init; } = string.Empty;
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? AnsweredAt { get; init; }
    public DateTimeOffset? EndedAt { get; init; }
    /// <summary>
    /// The only settable member of an entry, so the name can be replaced after the entry is built.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
    public string PhoneNumber { get; init; } = string.Empty;
    public string Direction { get; init; } = string.Empty;
    public int DurationSeconds { get; init; }
}

public sealed class MicroSipCallHistorySnapshot
{
    /// <summary>
    /// Required, so a snapshot cannot be created without a result, while Items falls back to an
    /// empty collection.
    /// </summary>
    public required ConnectorActionResult Result { get; init; }

    public string ConfigurationPath { get; init; } = string.Empty;

    public IReadOnlyCollection<MicroSipCallHistoryEntry> Items { get; init; } = [];
}
