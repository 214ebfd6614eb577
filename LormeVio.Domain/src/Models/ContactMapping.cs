/*
 * Links an external system's contact id to an internal contact id for one tenant; the Id and
 * UpdatedAt defaults are set when the instance is constructed.
 */
using System;
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.Models;

public sealed class ContactMapping
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TenantId { get; init; }
    public ExternalSystemType ExternalSystem { get; init; }
    public string ExternalId { get; init; } = string.Empty;
    public string InternalContactId { get; init; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
}
