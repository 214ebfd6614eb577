/*
 * Formats phone numbers by an optional source id or by an explicit profile id; GetProfiles lists
 * the format profiles.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IPhoneNumberFormatter
{
    string Format(string input, string? sourceId = null);
    string FormatWithProfile(string input, string profileId, string? defaultCountryCode = null);
    IReadOnlyList<PhoneNumberFormatProfileInfo> GetProfiles();
}
