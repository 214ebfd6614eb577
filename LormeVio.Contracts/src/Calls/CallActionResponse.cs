/*
 * Carries a call action's status, message and, optionally, its external call id.
 */
namespace LormeVio.Contracts.Calls;

public sealed record CallActionResponse(string Status, string Message, string? ExternalCallId = null);
