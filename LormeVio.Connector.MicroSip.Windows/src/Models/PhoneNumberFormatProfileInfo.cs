/*
 * Immutable record describing one phone number format profile, with sample input and output.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record PhoneNumberFormatProfileInfo(
    string Id,
    string DisplayName,
    string Description,
    string ExampleInput,
    string ExampleOutput);
