/*
 * Wraps one page of contact results as a search response.
 */
using LormeVio.Contracts.Common;

namespace LormeVio.Contracts.Contacts;

public sealed record ContactSearchResponse(
    PagedResponse<ContactResponse> Contacts);
