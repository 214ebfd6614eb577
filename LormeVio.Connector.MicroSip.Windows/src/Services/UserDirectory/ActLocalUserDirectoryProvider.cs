/*
 * Fetches the CRM's user list from the SDK client and drops entries without an id. Each remaining
 * user's name falls back from DisplayName to FullName, then UserName, then Id. The user whose
 * UserName matches the stored SDK username, ignoring case, is marked current, and that user's id
 * is returned with the list. A failed fetch gives an unsuccessful, empty list that carries the
 * client's message.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.UserDirectory;

/// <summary>
/// Lists assignable users of the local CRM through the SDK client's user list. The signed-in user
/// (ActSdkUsername) is the current one.
/// </summary>
public sealed class ActLocalUserDirectoryProvider(
    IActFrameworkDirectoryClient actFrameworkDirectoryClient,
    IConnectorSettingsStore settingsStore) : IUserDirectoryProvider
{
    /// <summary>
    /// Tag stamped on every list this provider returns, so callers can tell which directory
    /// produced it.
    /// </summary>
    public string Target => "act-local";

    public async Task<AssignableUserList> ListUsersAsync(CancellationToken cancellationToken)
    {
        var result = await actFrameworkDirectoryClient.FetchUserListAsync(cancellationToken);
        // On a failed fetch the settings are never read and no users are mapped; only the client's
        // message is passed on.
        if (!result.Success)
        {
            return new AssignableUserList(Target, false, result.Message, Array.Empty<AssignableUser>(), null!);
        }

        // Trimmed so that stray whitespace in the stored username does not stop the
        // case-insensitive match below.
        var userName = (await settingsStore.GetAsync(cancellationToken)).ActSdkUsername?.Trim();
        var users = result.Users
            .Where(user => !string.IsNullOrWhiteSpace(user.Id))
            .Select(user => new AssignableUser(
                user.Id,
                string.IsNullOrWhiteSpace(user.DisplayName) ? user.FullName ?? user.UserName ?? user.Id : user.DisplayName,
                user.Email ?? string.Empty,
                string.Equals(user.UserName, userName, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The first user marked current supplies the current id, and no match leaves it null; for
        // example, three users with ids give "3 ACT!-User gefunden.".
        return new AssignableUserList(Target, true, $"{users.Count} ACT!-User gefunden.", users,
            users.FirstOrDefault(user => user.IsCurrentUser)?.Id!);
    }
}
