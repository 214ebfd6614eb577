/*
 * Contract for telephony integrations that start calls and handle call events under a UserContext,
 * each reporting through a Result. Supported features are read synchronously through
 * GetCapabilities.
 */
using LormeVio.Domain.Common;
using LormeVio.Domain.Enums;
using LormeVio.Domain.Models;

namespace LormeVio.Domain.Interfaces.Adapters;

public interface ITelephonyAdapter
{
    string Name { get; }

    ExternalSystemType SystemType { get; }

    Task<Result> StartCallAsync(
        StartCallCommand command,
        UserContext userContext,
        CancellationToken cancellationToken);

    Task<Result> HandleEventAsync(
        CallEvent callEvent,
        UserContext userContext,
        CancellationToken cancellationToken);

    TelephonyCapabilities GetCapabilities();
}
