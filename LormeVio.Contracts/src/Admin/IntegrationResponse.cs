/*
 * Immutable record carrying one integration's identity, tenant, connection, flags, status,
 * settings and update time.
 */
namespace LormeVio.Contracts.Admin;

/// <summary>
/// Record equality compares Settings by reference, not by its entries.
/// </summary>
public sealed record IntegrationResponse(
    Guid Id,
    Guid TenantId,
    string Name,
    string SystemType,
    string Channel,
    string BaseUrl,
    bool IsEnabled,
    bool IsPrimary,
    string Status,
    string AuthenticationMode,
    IReadOnlyDictionary<string, string> Settings,
    DateTimeOffset UpdatedAt);
