/*
 * Routes call-list group lookups to one of three backends, chosen by a source string: the
 * act-local client, the act-web client, or the portal contact directory. The source is trimmed and
 * lower-cased first, so " Portal " matches, and any other value yields a failed result rather than
 * an exception. For the portal, groups are built from company entries in the directory. Members
 * are the non-company contacts found by searching the company name, keeping only those with at
 * least one phone number.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class CallListGroupSourceService : ICallListGroupSourceService
{
    /// <summary>
    /// These are the only accepted values after normalization, and the unknown-source message lists
    /// the same three.
    /// </summary>
    public const string SourceActLocal = "act-local";
    public const string SourceActWeb = "act-web";
    public const string SourcePortal = "portal";

    private readonly IActFrameworkDirectoryClient _actFrameworkDirectoryClient;
    private readonly IActWebApiDirectoryClient _actWebApiDirectoryClient;
    private readonly IPortalEventPublisher _portalEventPublisher;
    private readonly ILogger<CallListGroupSourceService> _logger;

    public CallListGroupSourceService(
        IActFrameworkDirectoryClient actFrameworkDirectoryClient,
        IActWebApiDirectoryClient actWebApiDirectoryClient,
        IPortalEventPublisher portalEventPublisher,
        ILogger<CallListGroupSourceService> logger)
    {
        _actFrameworkDirectoryClient = actFrameworkDirectoryClient;
        _actWebApiDirectoryClient = actWebApiDirectoryClient;
        _portalEventPublisher = portalEventPublisher;
        _logger = logger;
    }

    /// <summary>
    /// take is passed straight to the act clients, but for the portal it is applied after grouping.
    /// </summary>
    public Task<ActGroupListFetchResult> GetGroupsAsync(string source, string query, int take, CancellationToken cancellationToken)
        => Normalize(source) switch
        {
            SourceActLocal => _actFrameworkDirectoryClient.FetchGroupListAsync(query, take, cancellationToken),
            SourceActWeb => _actWebApiDirectoryClient.FetchGroupListAsync(query, take, cancellationToken),
            SourcePortal => GetPortalCompaniesAsGroupsAsync(query, take, cancellationToken),
            _ => Task.FromResult(ActGroupListFetchResult.Fail($"Unbekannte Gruppen-Quelle '{source}'. Erlaubt: act-local, act-web, portal."))
        };

    /// <summary>
    /// The act clients receive only groupId, while the portal path prefers groupName.
    /// </summary>
    public Task<ActDirectoryListFetchResult> GetGroupMembersAsync(string source, string groupId, string groupName, CancellationToken cancellationToken)
        => Normalize(source) switch
        {
            SourceActLocal => _actFrameworkDirectoryClient.FetchGroupMembersAsync(groupId, cancellationToken),
            SourceActWeb => _actWebApiDirectoryClient.FetchGroupMembersAsync(groupId, cancellationToken),
            SourcePortal => GetPortalCompanyMembersAsync(groupId, groupName, cancellationToken),
            _ => Task.FromResult(ActDirectoryListFetchResult.Fail($"Unbekannte Gruppen-Quelle '{source}'."))
        };

    /// <summary>
    /// Null becomes empty, which matches no case and falls through to the unknown-source branch.
    /// </summary>
    private static string Normalize(string source) => (source ?? string.Empty).Trim().ToLowerInvariant();

    private async Task<ActGroupListFetchResult> GetPortalCompaniesAsGroupsAsync(string query, int take, CancellationToken cancellationToken)
    {
        try
        {
            // A blank query becomes "*", and the fetch size is fixed at 1000 whatever take is, so
            // trimming to take happens after filtering.
            var response = await _portalEventPublisher.FetchContactDirectoryAsync(
                new ContactDirectoryFetchRequest
                {
                    Query = string.IsNullOrWhiteSpace(query) ? "*" : query.Trim(),
                    Take = 1000
                },
                cancellationToken);
            if (!response.Success)
            {
                return ActGroupListFetchResult.Fail(response.Message, response.Metadata);
            }

            // Companies are grouped by trimmed name ignoring case: "Acme" and "ACME " collapse
            // into one option named after the first key, with the first entry's ExternalId, or the
            // name, as its id.
            var companies = response.Contacts
                .Where(IsPortalCompany)
                .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                .GroupBy(c => c.Name!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => new ActGroupOption(
                    g.First().ExternalId ?? g.Key,
                    g.Key,
                    null))
                .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // take of zero or less means no limit.
            if (take > 0 && companies.Count > take)
            {
                companies = companies.Take(take).ToList();
            }

            return ActGroupListFetchResult.Ok(
                $"Portal-Firmen geladen ({companies.Count} Einträge).",
                companies,
                response.Metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Portal-Firmenliste für Calllisten-Gruppen fehlgeschlagen.");
            // GetBaseException reports the innermost exception's message rather than a wrapper's.
            return ActGroupListFetchResult.Fail($"Portal-Firmen konnten nicht geladen werden: {ex.GetBaseException().Message}");
        }
    }

    private async Task<ActDirectoryListFetchResult> GetPortalCompanyMembersAsync(string groupId, string groupName, CancellationToken cancellationToken)
    {
        // The trimmed group name is the query, and groupId is used only when the name is blank; if
        // both are blank, no request is made.
        string searchTerm = !string.IsNullOrWhiteSpace(groupName) ? groupName.Trim() : groupId;
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            return ActDirectoryListFetchResult.Fail("Portal-Gruppenmitglieder benötigen den Firmennamen.");
        }

        try
        {
            var response = await _portalEventPublisher.FetchContactDirectoryAsync(
                new ContactDirectoryFetchRequest
                {
                    Query = searchTerm,
                    Take = 1000
                },
                cancellationToken);
            if (!response.Success)
            {
                return ActDirectoryListFetchResult.Fail(response.Message, response.Metadata);
            }

            // Members are whatever the directory returns for the query minus company entries, with
            // no further check against the chosen company here.
            var items = response.Contacts
                .Where(c => !IsPortalCompany(c))
                .Select(MapPortalContactToListItem)
                .Where(item => item.PhoneNumbers.Count > 0)
                .ToArray();
            return ActDirectoryListFetchResult.Ok(
                $"Portal-Ansprechpartner geladen ({items.Length} mit Rufnummer).",
                items,
                response.Metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Portal-Ansprechpartner für Firma {Group} fehlgeschlagen.", searchTerm);
            return ActDirectoryListFetchResult.Fail($"Portal-Ansprechpartner konnten nicht geladen werden: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// An entry counts as a company if its ExternalId has the portal-company prefix or its Info
    /// contains "company" anywhere, ignoring case.
    /// </summary>
    private static bool IsPortalCompany(ContactDirectoryEntryResponse contact)
        => (!string.IsNullOrWhiteSpace(contact.ExternalId) && contact.ExternalId.StartsWith("portal-company:", StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(contact.Info) && contact.Info.Contains("company", StringComparison.OrdinalIgnoreCase));

    private static ActDirectoryListItem MapPortalContactToListItem(ContactDirectoryEntryResponse contact)
    {
        // Number, Phone and Mobile are taken in that order, with blanks dropped, values trimmed
        // and duplicates removed; for example Number null, Phone " 0301 " and Mobile "0301" give
        // ["0301"], which is also PrimaryNumber.
        var phoneNumbers = new[] { contact.Number, contact.Phone, contact.Mobile }
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n!.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The Info text before the first '|' becomes CompanyName: "Acme | Sales" gives "Acme",
        // while a null Info or a blank first segment gives null.
        string? subtitle = contact.Info?.Split('|')[0].Trim();
        return new ActDirectoryListItem(
            EntityType: "contact",
            Name: contact.Name ?? string.Empty,
            CompanyName: string.IsNullOrWhiteSpace(subtitle) ? null : subtitle,
            PrimaryNumber: phoneNumbers.FirstOrDefault(),
            PhoneNumbers: phoneNumbers,
            Email: contact.Email,
            Info: contact.Info,
            ExternalId: contact.ExternalId,
            LinkedCompanyId: null,
            Starred: contact.Starred);
    }
}
