/*
 * Result types for a list of ACT! users. ActSdkUserItem carries one user's identifiers, and
 * ActSdkUserListResult pairs a success flag and a message with those users. Fail leaves Users as
 * the empty default, so callers can enumerate it without a null check.
 */
namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class ActSdkUserItem
{
    public string Id { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string? UserName { get; init; }

    public string? FullName { get; init; }

    public string? Email { get; init; }
}

public sealed class ActSdkUserListResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public IReadOnlyList<ActSdkUserItem> Users { get; init; } = [];

    public static ActSdkUserListResult Ok(string message, IReadOnlyList<ActSdkUserItem> users)
        => new()
        {
            Success = true,
            Message = message,
            Users = users
        };

    public static ActSdkUserListResult Fail(string message)
        => new()
        {
            Success = false,
            Message = message
        };
}
