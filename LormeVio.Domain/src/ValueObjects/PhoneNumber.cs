/*
 * Value-equality record of a phone number string with an optional label.
 */
namespace LormeVio.Domain.ValueObjects;

public sealed record PhoneNumber(
    string Value,
    string? Label = null);
