/*
 * Integration channel kinds, numbered from 1, with no zero member.
 */
namespace LormeVio.Domain.Enums;

public enum IntegrationChannel
{
    Crm = 1,
    Telephony = 2
}
