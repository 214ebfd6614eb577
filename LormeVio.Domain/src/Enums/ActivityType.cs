/*
 * Activity kinds, numbered from 1, so zero names no member.
 */
namespace LormeVio.Domain.Enums;

public enum ActivityType
{
    Note = 1,
    Call = 2,
    Email = 3,
    Meeting = 4,
    Task = 5
}
