namespace LormeVio.Domain.Enums;

/// <summary>
/// Integration health states, numbered from 1; zero names no member.
/// </summary>
public enum IntegrationStatus
{
    Active = 1,
    Disabled = 2,
    Degraded = 3
}
