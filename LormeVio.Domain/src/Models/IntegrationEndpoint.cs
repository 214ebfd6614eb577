/*
 * Settings for one tenant's connection to an external system: channel, base URL, enablement,
 * status, primary flag, authentication mode and free-form string settings.
 */
using System;
using System.Collections.Generic;
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.Models;

public sealed class IntegrationEndpoint
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TenantId { get; init; }
    public ExternalSystemType SystemType { get; init; }
    public string Name { get; init; } = string.Empty;
    public IntegrationChannel Channel { get; init; } = IntegrationChannel.Crm;
    public string BaseUrl { get; init; } = string.Empty;
    /// <summary>
    /// IsEnabled and Status are separate values; by default an endpoint is enabled, Active, on the
    /// Crm channel and uses authentication mode "none".
    /// </summary>
    public bool IsEnabled { get; init; } = true;
    public IntegrationStatus Status { get; init; } = IntegrationStatus.Active;
    public bool IsPrimary { get; init; }
    public string AuthenticationMode { get; init; } = "none";
    /// <summary>
    /// Each instance gets its own empty Dictionary, exposed only through the read-only interface.
    /// </summary>
    public IReadOnlyDictionary<string, string> Settings { get; init; } = new Dictionary<string, string>();
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}
