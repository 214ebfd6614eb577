namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// One SIP account of the MicroSIP profile list. The fields mirror the root Sip* fields of
/// ConnectorSettings, which always hold the active profile. The password may arrive missing from
/// an import or an older file.
/// </summary>
public sealed class MicroSipProfileSettings
{
    public string ProfileId { get; init; } = string.Empty;
    public int AccountId { get; init; }
    public string SipProvider { get; init; } = string.Empty;
    public string SipProviderPresetId { get; init; } = string.Empty;
    public string SipServer { get; init; } = string.Empty;
    public string SipDomain { get; init; } = string.Empty;
    public string SipUsername { get; init; } = string.Empty;
    public string SipAuthId { get; init; } = string.Empty;
    public string? SipPassword { get; init; }
    public string SipDisplayName { get; init; } = string.Empty;
    public string SipProxy { get; init; } = string.Empty;
    public string SipTransport { get; init; } = string.Empty;
    public string? SipVoicemailNumber { get; init; }
}
