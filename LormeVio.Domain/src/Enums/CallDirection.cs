/*
 * Call direction; zero is Unknown, the default of an unset field.
 */
namespace LormeVio.Domain.Enums;

public enum CallDirection
{
    Unknown = 0,
    Inbound = 1,
    Outbound = 2
}
