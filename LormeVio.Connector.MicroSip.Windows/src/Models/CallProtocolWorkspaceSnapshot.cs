/*
 * Immutable snapshot of UI availability, active session id, message and protocol sessions.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record CallProtocolWorkspaceSnapshot(
    bool UiAvailable,
    string? ActiveSessionId,
    string? Message,
    IReadOnlyCollection<CallProtocolSessionSnapshot> Sessions);
