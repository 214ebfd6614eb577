/*
 * Reports success or failure; Fail wraps its arguments in an ApiError, while Ok leaves Error null.
 */
namespace LormeVio.Contracts.Common;

public sealed record ApiResponse(
    bool Success,
    ApiError? Error = null)
{
    public static ApiResponse Ok() => new(true);

    public static ApiResponse Fail(string code, string message, string? target = null) =>
        new(false, new ApiError(code, message, target));
}
