/*
 * Holds phone numbers to format and a default country code.
 */
namespace LormeVio.Connector.MicroSip.Windows.Routing;

public sealed record PhoneFormatRequest(string[] Numbers, string DefaultCountryCode);
