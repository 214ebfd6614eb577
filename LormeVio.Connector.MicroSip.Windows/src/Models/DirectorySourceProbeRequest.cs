/*
 * Request naming a directory source to probe; empty by default.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class DirectorySourceProbeRequest
{
    public string Source { get; init; } = string.Empty;
}
