/*
 * Paged contact search; defaults to page 1 with 20 results per page.
 */
namespace LormeVio.Domain.Models;

public sealed class ContactSearchQuery
{
    public string SearchText { get; init; } = string.Empty;
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
}
