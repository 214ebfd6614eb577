/*
 * Reports health-check results as an overall status and check time, plus one entry per check with
 * its status, description and duration.
 */
namespace LormeVio.Contracts.Health;

public sealed record HealthStatusResponse(
    string Status,
    DateTimeOffset CheckedAt,
    IReadOnlyCollection<HealthStatusEntryResponse> Entries);

public sealed record HealthStatusEntryResponse(
    string Name,
    string Status,
    string Description,
    TimeSpan Duration);
