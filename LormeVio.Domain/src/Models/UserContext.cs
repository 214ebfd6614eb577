/*
 * Caller identity passed to adapters; unless set, the user is "system", the client "portal", and
 * roles empty rather than null.
 */
namespace LormeVio.Domain.Models;

public sealed class UserContext
{
    public Guid TenantId { get; init; }
    public string UserId { get; init; } = "system";
    public string ClientId { get; init; } = "portal";
    public string? DisplayName { get; init; }
    public IReadOnlyCollection<string> Roles { get; init; } = Array.Empty<string>();
}
