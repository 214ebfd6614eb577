/*
 * Four lowercase string constants name the possible results of a recording consent decision.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public static class RecordingConsentDecisions
{
    public const string Granted = "granted";
    public const string Denied = "denied";
    public const string Unclear = "unclear";
    public const string Failed = "failed";
}
