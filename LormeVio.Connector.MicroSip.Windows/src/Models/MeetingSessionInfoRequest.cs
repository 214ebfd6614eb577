/*
 * Optional meeting session details; every member may be null, so readers must handle a missing
 * subject, customer or participant list.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MeetingSessionInfoRequest
{
    public string? Dir { get; init; }
    public string? Subject { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerExternalId { get; init; }
    public IReadOnlyList<string>? Participants { get; init; }
}
