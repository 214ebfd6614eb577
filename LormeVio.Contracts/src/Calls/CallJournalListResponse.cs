/*
 * Wraps one page of call journal entries in a single named field.
 */
using LormeVio.Contracts.Common;

namespace LormeVio.Contracts.Calls;

public sealed record CallJournalListResponse(PagedResponse<CallJournalResponse> Calls);
