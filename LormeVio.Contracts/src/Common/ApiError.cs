/*
 * Describes one failure as a code, a message and an optional target.
 */
namespace LormeVio.Contracts.Common;

public sealed record ApiError(
    string Code,
    string Message,
    string? Target = null);
