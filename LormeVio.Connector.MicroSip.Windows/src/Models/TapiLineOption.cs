/*
 * One TAPI line choice: its id, its display name and whether it is configured.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record TapiLineOption(
    string Id,
    string DisplayName,
    bool IsConfigured);
