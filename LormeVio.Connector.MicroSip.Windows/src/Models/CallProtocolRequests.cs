/*
 * Immutable request records for call protocol actions; positional parameters set the constructor
 * argument order.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Pairs a session identifier with a flag that sets it captured or not.
/// </summary>
public sealed record CallProtocolSetCapturedRequest(
    string SessionId,
    bool Captured);

/// <summary>
/// Every parameter is required, and RequestedAt keeps its UTC offset alongside the time.
/// </summary>
public sealed record CallProtocolDialRequest(
    string PhoneNumber,
    string Direction,
    string CallClientDisplayName,
    string Source,
    string DisplayName,
    string EntityType,
    string EntityId,
    string FieldName,
    string ClientId,
    bool RecordingEnabled,
    bool RecordingForwardingEnabled,
    bool TranscriptionEnabled,
    bool PortalAvailable,
    bool ActRoutingAvailable,
    DateTimeOffset RequestedAt);
