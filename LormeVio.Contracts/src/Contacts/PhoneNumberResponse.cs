/*
 * Pairs a phone number's text value with a descriptive label.
 */
namespace LormeVio.Contracts.Contacts;

public sealed record PhoneNumberResponse(
    string Value,
    string Label);
