/*
 * Defines admin API contracts: an immutable tenant read model and an init-only request for
 * creating or updating an integration. Data-annotation attributes cap string lengths and mark
 * name, system type and channel as required when a validator runs.
 */
using System.ComponentModel.DataAnnotations;

namespace LormeVio.Contracts.Admin;

public sealed record TenantResponse(
    Guid Id,
    string Identifier,
    string Name,
    bool IsActive,
    string PrimaryCrmSystem,
    string DefaultTimeZone);

public sealed class UpsertIntegrationRequest
{
    public Guid? Id { get; init; }

    /// <summary>
    /// Required rejects empty strings by default, so the string.Empty default fails validation
    /// unless a value is sent.
    /// </summary>
    [Required]
    [MaxLength(120)]
    public string Name { get; init; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string SystemType { get; init; } = string.Empty;

    [Required]
    [MaxLength(50)]
    public string Channel { get; init; } = string.Empty;

    /// <summary>
    /// Not required, so an empty URL passes validation.
    /// </summary>
    [MaxLength(500)]
    public string BaseUrl { get; init; } = string.Empty;

    public bool IsEnabled { get; init; } = true;

    public bool IsPrimary { get; init; }

    [MaxLength(50)]
    public string AuthenticationMode { get; init; } = "none";

    /// <summary>
    /// Defaults to an empty dictionary rather than null when omitted.
    /// </summary>
    public Dictionary<string, string> Settings { get; init; } = [];
}
