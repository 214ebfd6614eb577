/*
 * Lists license states with fixed integer values; Unknown is zero, so an uninitialized value reads
 * as Unknown.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public enum LicenseStatus
{
    Unknown = 0,
    Active = 1,
    Trial = 2,
    MasterBypass = 3,
    KeyMissing = 4,
    KeyInvalid = 5,
    NoSubscription = 6,
    TenantUnknown = 7,
    Expired = 8,
    OfflineGraceExpired = 9,
    PortalUnavailable = 10
}
