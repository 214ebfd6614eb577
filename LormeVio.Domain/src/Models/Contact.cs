/*
 * Contact as read from an external system, with a generated 32-digit "N" Guid internal id, name
 * parts, optional company, email and record link, and phone numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeVio.Domain.Enums;
using LormeVio.Domain.ValueObjects;

namespace LormeVio.Domain.Models;

public sealed class Contact
{
    public string InternalId { get; init; } = Guid.NewGuid().ToString("N");
    public string ExternalId { get; init; } = string.Empty;
    public ExternalSystemType ExternalSystem { get; init; }
    public string FirstName { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    /// <summary>
    /// Keeps only non-blank name parts and joins them with one space: first "Sam" with a blank last
    /// name gives "Sam", and two blank parts give an empty string.
    /// </summary>
    public string DisplayName => string.Join(' ', new[] { FirstName, LastName }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public string? CompanyName { get; init; }
    public string? Email { get; init; }
    public string? RecordUrl { get; init; }
    public IReadOnlyCollection<PhoneNumber> PhoneNumbers { get; init; } = [];
}
