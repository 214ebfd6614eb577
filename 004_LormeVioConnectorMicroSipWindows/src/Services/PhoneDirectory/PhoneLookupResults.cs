namespace LormeVio.Connector.MicroSip.Windows.Services.PhoneDirectory;

/// <summary>
/// The portal's record for a phone number. The match fields stay null when nothing was found.
/// </summary>
public sealed record PortalPhoneLookup(
    bool Success,
    string Message,
    string? EntityType = null,
    string? EntityId = null,
    string? DisplayName = null,
    string? CompanyName = null);

/// <summary>
/// The CRM's record (local or web) for a phone number. The match fields stay null when nothing was
/// found.
/// </summary>
public sealed record ActPhoneLookup(
    bool Success,
    string Message,
    string? EntityType = null,
    string? EntityId = null,
    string? DisplayName = null,
    string? CompanyName = null);
