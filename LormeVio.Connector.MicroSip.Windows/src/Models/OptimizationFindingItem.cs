/*
 * Immutable record describing a single optimization finding as plain strings: identifier,
 * category, severity, title, description, recommendation and supporting evidence, all supplied
 * through the constructor.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record OptimizationFindingItem(
    string Id,
    string Category,
    string Severity,
    string Title,
    string Description,
    string Recommendation,
    string Evidence)
{
    /// <summary>
    /// The properties are redeclared with init accessors and seeded from the matching constructor
    /// parameters, so each one can still be replaced in an object initializer or a with expression.
    /// </summary>
    public string Id { get; init; } = Id;
    public string Category { get; init; } = Category;
    public string Severity { get; init; } = Severity;
    public string Title { get; init; } = Title;
    public string Description { get; init; } = Description;
    public string Recommendation { get; init; } = Recommendation;
    public string Evidence { get; init; } = Evidence;
}
