/*
 * Fetches groups and group members from a source given by name. All text arguments are nullable,
 * and members can be requested by group id or name.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface ICallListGroupSourceService
{
    Task<ActGroupListFetchResult> GetGroupsAsync(string? source, string? query, int take, CancellationToken cancellationToken);

    Task<ActDirectoryListFetchResult> GetGroupMembersAsync(string? source, string? groupId, string? groupName, CancellationToken cancellationToken);
}
