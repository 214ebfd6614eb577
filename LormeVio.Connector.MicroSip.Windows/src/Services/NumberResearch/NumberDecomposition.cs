/*
 * Immutable record of the parts a phone number was split into, used by the search and deeplink
 * steps.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;

public sealed record NumberDecomposition(
    string Input,
    string Normalized,
    string CountryDialPrefix,
    string CountryIso,
    string CountryName,
    string AreaCode,
    string RegionName,
    string SubscriberNumber,
    bool IsMobile,
    string LineType);
