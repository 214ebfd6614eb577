/*
 * Bridge client that dials a number for a client id and publishes call events, each returning a
 * plain Result.
 */
using LormeVio.Domain.Common;
using LormeVio.Domain.Models;

namespace LormeVio.Domain.Interfaces.Adapters;

public interface IMicroSipBridgeClient
{
    Task<Result> DialAsync(string phoneNumber, string clientId, CancellationToken cancellationToken);

    Task<Result> PublishEventAsync(CallEvent callEvent, CancellationToken cancellationToken);
}
