/*
 * Loads the connector settings and sends GET /api/users through
 * ActWebApiDirectoryClient.SendAsync, which returns either a user array or a message. A null array
 * is logged as a warning and returned as an unsuccessful, empty list with that message. Otherwise
 * users without an id are dropped, and each name falls back from FullName to UserName to Id. The
 * user whose UserName equals the trimmed ActWebApiUsername, ignoring case, is flagged current, and
 * that user's id is returned with the list.
 */
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services.UserDirectory;

/// <summary>
/// Lists assignable users from the CRM's web API (GET {ActWebApiBaseUrl}/api/users, signed in as
/// ActWebApiDirectoryClient does). The signed-in user (ActWebApiUsername) is the current one.
/// </summary>
public sealed class ActWebUserDirectoryProvider(
    HttpClient httpClient,
    IConnectorSettingsStore settingsStore,
    ILogger<ActWebUserDirectoryProvider> logger) : IUserDirectoryProvider
{
    /// <summary>
    /// Tag stamped on every list this provider returns, so callers can tell which directory
    /// produced it.
    /// </summary>
    public string Target => "act-web";

    public async Task<AssignableUserList> ListUsersAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // The same settings object supplies both the sign-in used by SendAsync and the username
        // matched below, so both come from one read.
        var (users, message) = await ActWebApiDirectoryClient.SendAsync<ActWebUser[]>(
            httpClient, settings, HttpMethod.Get, "/api/users", null, cancellationToken);
        // A null user array is the failure signal, and the message explains why; no partial list
        // is built.
        if (users is null)
        {
            logger.LogWarning("ACT! Web User-Liste nicht verfügbar: {Message}", message);
            return new AssignableUserList(Target, false, message, Array.Empty<AssignableUser>(), null!);
        }

        // Entries with a blank id are skipped because the id is the key of each assignable user;
        // this directory has no DisplayName, so the name starts from FullName.
        var list = users
            .Where(user => !string.IsNullOrWhiteSpace(user.Id))
            .Select(user => new AssignableUser(
                user.Id!,
                user.FullName ?? user.UserName ?? user.Id!,
                user.Email ?? string.Empty,
                string.Equals(user.UserName, settings.ActWebApiUsername?.Trim(), StringComparison.OrdinalIgnoreCase)))
            .ToList();
        return new AssignableUserList(Target, true, $"{list.Count} ACT! Web-User gefunden.", list,
            list.FirstOrDefault(user => user.IsCurrentUser)?.Id!);
    }

    /// <summary>
    /// Element shape of the /api/users response. Every field is nullable; the id filter and the
    /// name and email fallbacks above handle null values.
    /// </summary>
    private sealed record ActWebUser(string? Id, string? UserName, string? FullName, string? Email);
}
