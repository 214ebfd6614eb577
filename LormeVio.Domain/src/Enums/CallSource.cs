/*
 * Where a call came from; zero maps to Unknown by default.
 */
namespace LormeVio.Domain.Enums;

public enum CallSource
{
    Unknown = 0,
    Portal = 1,
    Connector = 2,
    Adapter = 3
}
