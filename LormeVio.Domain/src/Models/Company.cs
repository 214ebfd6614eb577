/*
 * Company as read from an external system and keyed by that system's id. InternalId defaults to a
 * new Guid in 32-digit "N" format, so each instance built without one gets a different id.
 */
using System;
using System.Collections.Generic;
using LormeVio.Domain.Enums;
using LormeVio.Domain.ValueObjects;

namespace LormeVio.Domain.Models;

public sealed class Company
{
    public string InternalId { get; init; } = Guid.NewGuid().ToString("N");
    public string ExternalId { get; init; } = string.Empty;
    public ExternalSystemType ExternalSystem { get; init; }
    public string Name { get; init; } = string.Empty;
    public string? Website { get; init; }
    public string? Email { get; init; }
    public string? RecordUrl { get; init; }
    public IReadOnlyCollection<PhoneNumber> PhoneNumbers { get; init; } = [];
}
