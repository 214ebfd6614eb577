/*
 * Lists assignable users from the directory named by Target.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services.UserDirectory;

public interface IUserDirectoryProvider
{
    string Target { get; }
    Task<AssignableUserList> ListUsersAsync(CancellationToken cancellationToken);
}
