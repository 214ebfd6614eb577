/*
 * External system kinds; zero is Unknown, others sit in two ranges.
 */
namespace LormeVio.Domain.Enums;

public enum ExternalSystemType
{
    Unknown = 0,
    Act = 1,
    Dynamics = 2,
    GenericRestCrm = 3,
    MicroSip = 10,
    GenericSip = 11,
    ThreeCx = 12
}
