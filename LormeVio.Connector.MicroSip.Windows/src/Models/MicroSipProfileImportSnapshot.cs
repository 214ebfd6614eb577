/*
 * Holds MicroSIP profiles read from a configuration, and the outcome of importing them: an action
 * result with the resulting connector settings, both required at construction.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class MicroSipProfileImportSnapshot
{
    public string ConfigurationPath { get; init; } = string.Empty;

    public string ActiveProfileId { get; init; } = string.Empty;

    public IReadOnlyCollection<MicroSipProfileSettings> Profiles { get; init; } = [];
}

public sealed class MicroSipProfileImportResult
{
    public required ConnectorActionResult Result { get; init; }

    public required ConnectorSettings Settings { get; init; }
}
