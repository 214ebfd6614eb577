/*
 * Tenant with a generated Guid id and a separate string identifier; it is active by default, uses
 * the "UTC" time zone by default and may name a primary CRM system.
 */
using System;
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.Models;

public sealed class Tenant
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Identifier { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public bool IsActive { get; init; } = true;
    public string DefaultTimeZone { get; init; } = "UTC";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public ExternalSystemType? PrimaryCrmSystem { get; init; }
}
