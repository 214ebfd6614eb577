/*
 * Looks up the CRM or telephony adapter for a system type, returning a Result so an unsupported
 * type can fail.
 */
using LormeVio.Domain.Common;
using LormeVio.Domain.Enums;

namespace LormeVio.Domain.Interfaces.Adapters;

public interface IIntegrationRegistry
{
    Result<ICrmAdapter> GetCrmAdapter(ExternalSystemType systemType);

    Result<ITelephonyAdapter> GetTelephonyAdapter(ExternalSystemType systemType);
}
