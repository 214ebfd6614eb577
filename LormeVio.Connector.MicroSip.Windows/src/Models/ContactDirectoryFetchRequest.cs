/*
 * Directory fetch request whose defaults are query "*" and Take 250.
 */
namespace LormeVio.Connector.MicroSip.Windows.Models;

public sealed class ContactDirectoryFetchRequest
{
    public string Query { get; init; } = "*";

    public int Take { get; init; } = 250;
}
