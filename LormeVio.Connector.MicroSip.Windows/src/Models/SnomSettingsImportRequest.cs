/*
 * Holds an optional Snom settings XML payload, which may be null.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class SnomSettingsImportRequest
{
    public string? Xml { get; init; }
}
