/*
 * Data shapes for the connector's self-description: key, tenant, customer, user and subscription
 * details, plus a nested set of permission flags.
 */
using System.Text.Json.Serialization;

namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class ConnectorPermissions
{
    /// <summary>
    /// When no value is supplied, contact sync, AI settings read and MicroSip config read default
    /// to true, while call journal sync and recording upload default to false.
    /// </summary>
    public bool AllowContactSync { get; init; } = true;

    public bool AllowCallJournalSync { get; init; }

    public bool AllowRecordingUpload { get; init; }

    public bool AllowAiSettingsRead { get; init; } = true;

    public bool AllowMicroSipConfigRead { get; init; } = true;
}

public sealed class ConnectorSelfResponse
{
    public string? KeyId { get; init; }

    public string? TenantId { get; init; }

    public string? TenantIdentifier { get; init; }

    public string? KeyName { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }

    public DateTimeOffset? ServerTimeUtc { get; init; }

    public int? CustomerId { get; init; }

    public string? UserEmail { get; init; }

    public string? SubscriptionState { get; init; }

    public string? TrialEndsAt { get; init; }

    public string? SubscriptionEndsAt { get; init; }

    /// <summary>
    /// Starts as a new instance, so the permission defaults hold when none are supplied.
    /// </summary>
    public ConnectorPermissions Permissions { get; init; } = new();
}
