/*
 * Holds four required strings and one optional name as an immutable value.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

/// <summary>
/// Records compare by value, so instances with equal fields are equal; ResolvedName is null unless
/// given.
/// </summary>
public sealed record UnknownNumberInternalLookup(
    string Target,
    string Label,
    string Url,
    string Hint,
    string? ResolvedName = null);
