/*
 * Immutable records with value equality describe assignable users and the result of listing them
 * for a target.
 */
using System.Collections.Generic;

namespace LormeVio.Connector.MicroSip.Windows.Services.UserDirectory;

public sealed record AssignableUser(string Id, string DisplayName, string Email, bool IsCurrentUser);

/// <summary>
/// No check here ties Success, Users and CurrentUserId together.
/// </summary>
public sealed record AssignableUserList(
    string Target,
    bool Success,
    string Message,
    IReadOnlyList<AssignableUser> Users,
    string CurrentUserId);
