/*
 * Bundles a tenant's identity and time zone with its AI settings and usage status, which the
 * required modifier forces every initializer to supply.
 */
namespace LormeVio.Domain.Models;

public sealed class TenantTranscriptionUsageSummary
{
    public Guid TenantId { get; init; }

    public string TenantIdentifier { get; init; } = string.Empty;

    public string TenantName { get; init; } = string.Empty;

    public string TimeZoneId { get; init; } = "UTC";

    public required TenantAiSettings Settings { get; init; }

    public required TranscriptionUsageStatus Status { get; init; }
}
