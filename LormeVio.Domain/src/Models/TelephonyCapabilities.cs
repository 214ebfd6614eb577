/*
 * Flags for the call features a telephony system supports: dial, incoming events, mute and
 * transfer.
 */
namespace LormeVio.Domain.Models;

public sealed record TelephonyCapabilities(
    bool SupportsDial,
    bool SupportsIncomingEvents,
    bool SupportsMute,
    bool SupportsTransfer);
