/*
 * Immutable error with a code, message and optional target; each factory fixes one code string,
 * such as "not_found", and passes the message and target through unchanged.
 */
namespace LormeVio.Domain.Common;

public sealed record Error(string Code, string Message, string? Target = null)
{
    public static Error Validation(string message, string? target = null) => new("validation_error", message, target);

    public static Error NotFound(string message, string? target = null) => new("not_found", message, target);

    public static Error Conflict(string message, string? target = null) => new("conflict", message, target);

    public static Error Integration(string message, string? target = null) => new("integration_error", message, target);

    public static Error Unauthorized(string message, string? target = null) => new("unauthorized", message, target);
}
