/*
 * Immutable record holding the new name for renaming a call list.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed record CallListRenameRequest(string Name);
