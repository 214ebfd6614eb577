/*
 * Groups the inputs for a test dial; every property is optional and nullable, so readers must
 * check each.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class TestDialRequest
{
    public string? PhoneNumber { get; init; }

    public string? ProfileId { get; init; }

    public string? Source { get; init; }

    public string? DisplayName { get; init; }

    public string? EntityType { get; init; }

    public string? EntityId { get; init; }

    public string? FieldName { get; init; }
}
