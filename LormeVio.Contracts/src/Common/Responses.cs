/*
 * Holds the generic response envelope and paging record; Ok fills only Data, while Fail fills only
 * Error.
 */
namespace LormeVio.Contracts.Common;

public sealed record ApiResponse<T>(bool Success, T? Data = default, ApiError? Error = null)
{
    public static ApiResponse<T> Ok(T data) => new(true, data);
    public static ApiResponse<T> Fail(string code, string message, string? target = null) => new(false, default, new ApiError(code, message, target));
}

/// <summary>
/// Carries paging numbers alongside the items, and nothing here checks them against Items.
/// </summary>
public sealed record PagedResponse<T>(IReadOnlyCollection<T> Items, int Page, int PageSize, int TotalCount);
