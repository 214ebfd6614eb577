/*
 * Request to place a call to a phone number for a tenant, optionally tied to a contact and
 * subject; ClientId defaults to "portal".
 */
using System;
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.Models;

public sealed class StartCallCommand
{
    public Guid TenantId { get; init; }
    public string PhoneNumber { get; init; } = string.Empty;
    public string? ContactId { get; init; }
    public string ClientId { get; init; } = "portal";
    public ExternalSystemType PreferredTelephonySystem { get; init; }
    public string? Subject { get; init; }
}
