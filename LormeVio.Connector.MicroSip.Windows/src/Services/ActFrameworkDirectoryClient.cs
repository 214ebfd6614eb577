/*
 * Reads and writes contacts, companies, groups, users, history types, call histories, follow-up
 * activities and new contacts in a local framework SDK. Each operation first sends a JSON request
 * on stdin to a PowerShell bridge script. For several read operations and for call-history writes,
 * any exception from the bridge switches to an in-process route: it loads the SDK assembly by
 * reflection, finds a root object, logs in and walks the object graph for records that carry phone
 * numbers. Most operations collect case-insensitive diagnostic metadata, let the bridge's metadata
 * override it, and return it with the result. Call-history and follow-up writes check an injected
 * outcome store before doing any work, and record "created" or "no-match" afterwards, so a key
 * already marked "created" is skipped.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class ActFrameworkDirectoryClient : IActFrameworkDirectoryClient
{
    /// <summary>
    /// Settings are fetched from this store again at the start of nearly every operation and are
    /// never cached in a field, so changed settings take effect on the next call.
    /// </summary>
    private readonly IConnectorSettingsStore _settingsStore;
    /// <summary>
    /// Holds one outcome string per dedupe key ("created" or "no-match"), plus a queue context. The
    /// write methods read it before calling the bridge and write to it only after the bridge or the
    /// in-process route has finished.
    /// </summary>
    private readonly IActCallHistoryStore _actCallHistoryStore;
    private readonly ILogger<ActFrameworkDirectoryClient> _logger;

    public ActFrameworkDirectoryClient(
        IConnectorSettingsStore settingsStore,
        IActCallHistoryStore actCallHistoryStore,
        ILogger<ActFrameworkDirectoryClient> logger)
    {
        _settingsStore = settingsStore;
        _actCallHistoryStore = actCallHistoryStore;
        _logger = logger;
    }

    /// <summary>
    /// Checks that the framework can be reached. The bridge "test" action is tried first. Only if
    /// it throws does the method log in in-process and try to read a single contact. The test
    /// counts as passed when at least one contact with a phone number is found.
    /// </summary>
    public async Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        // The metadata comparer is case-insensitive, so keys that the bridge returns with
        // different casing overwrite these entries when merged rather than sitting beside them.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["contactSourceEffective"] = "act-local"
        };

        // A bridge that runs but reports Success = false ends the call with that failure. Only a
        // thrown exception (missing script, empty output, bad JSON, cancellation) leads to the
        // in-process route below.
        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "test"
                },
                settings,
                cancellationToken);
            MergeMetadata(metadata, bridgeResult.Metadata);
            return bridgeResult.Success
                ? ConnectorActionResult.Ok(bridgeResult.Message, metadata)
                : ConnectorActionResult.Fail(bridgeResult.Message, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge test failed. Falling back to in-process SDK loading.");
            // Marks in the returned metadata that the result came from the in-process route rather
            // than from the bridge.
            metadata["sdkTransport"] = "dotnet";
        }

        var contextResult = CreateSdkContext(settings, metadata);
        if (!contextResult.Success)
        {
            return ConnectorActionResult.Fail(contextResult.Message, metadata);
        }

        var context = contextResult.Context!;
        try
        {
            // The query "*" disables text filtering, and take 1 is clamped to one entry, so
            // "contactsSampled" can only be "1" here. A read that finds no contacts fails before
            // reaching that line.
            var contactResult = TryReadContacts(context.SessionObject, "*", 1, cancellationToken, metadata);
            if (!contactResult.Success)
            {
                return ConnectorActionResult.Fail(contactResult.Message, metadata);
            }

            metadata["contactsSampled"] = contactResult.Contacts.Count.ToString();
            return ConnectorActionResult.Ok(string.Empty, metadata);
        }
        finally
        {
            // The disposal in the finally block releases the session and root objects even when
            // reading throws or cancellation is requested.
            context.Dispose();
        }
    }

    /// <summary>
    /// Lists the history types that the framework offers. The bridge is tried first. On an
    /// exception, the in-process route reads them from the Histories manager and sorts them by id.
    /// </summary>
    public async Task<ActHistoryTypeFetchResult> FetchHistoryTypesAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["contactSourceEffective"] = "act-local"
        };

        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "history-types"
                },
                settings,
                cancellationToken);
            MergeMetadata(metadata, bridgeResult.Metadata);
            // A successful bridge response without a history-type array is passed on as an empty
            // list rather than as a failure.
            return bridgeResult.Success
                ? ActHistoryTypeFetchResult.Ok(bridgeResult.Message, bridgeResult.HistoryTypes ?? [], metadata)
                : ActHistoryTypeFetchResult.Fail(bridgeResult.Message, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge history type fetch failed. Falling back to in-process SDK loading.");
            metadata["sdkTransport"] = "dotnet";
        }

        var contextResult = CreateSdkContext(settings, metadata);
        if (!contextResult.Success)
        {
            return ActHistoryTypeFetchResult.Fail(contextResult.Message, metadata);
        }

        var context = contextResult.Context!;
        try
        {
            // The Histories manager is looked up as a property of the root object first and then
            // of the session object. The first non-null value is used.
            if (!TryResolveManager(context.RootObject, context.SessionObject, "Histories", out var historiesManager))
            {
                return ActHistoryTypeFetchResult.Fail("ACT! Histories-Manager wurde im lokalen Framework nicht gefunden.", metadata);
            }

            if (!TryReadHistoryTypeOptions(historiesManager!, metadata, out var historyTypes, out var historyTypesError))
            {
                return ActHistoryTypeFetchResult.Fail(historyTypesError, metadata);
            }

            metadata["historyTypeCount"] = historyTypes.Count.ToString();
            return ActHistoryTypeFetchResult.Ok(
                $"ACT! History-Typen geladen ({historyTypes.Count} Typen).",
                historyTypes,
                metadata);
        }
        finally
        {
            context.Dispose();
        }
    }

    /// <summary>
    /// Lists users through the bridge only. There is no in-process route, and no metadata is
    /// returned on either success or failure.
    /// </summary>
    public async Task<ActSdkUserListResult> FetchUserListAsync(CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest { Action = "users" },
                settings,
                cancellationToken);

            if (!bridgeResult.Success)
            {
                return ActSdkUserListResult.Fail(bridgeResult.Message);
            }

            return ActSdkUserListResult.Ok(bridgeResult.Message, bridgeResult.Users ?? []);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge user listing failed.");
            // The base exception's message is reported, so a wrapped reflection or process error
            // shows its innermost cause.
            return ActSdkUserListResult.Fail("ACT! SDK User-Liste fehlgeschlagen: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Loads directory entries for a text query. The bridge receives the normalized query and the
    /// clamped take. On an exception, the in-process route reads contact projections and filters,
    /// de-duplicates and caps them locally.
    /// </summary>
    public async Task<ContactDirectoryFetchResult> FetchContactDirectoryAsync(
    ContactDirectoryFetchRequest request,
    CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        // A blank query becomes "*". The take is clamped to 1..1000, so 0 becomes 1 and 5000
        // becomes 1000. The normalized query stored here is read back from the metadata for both
        // routes, so both see the same value.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["contactSourceEffective"] = "act-local",
            ["query"] = string.IsNullOrWhiteSpace(request.Query) ? "*" : request.Query.Trim(),
            ["requestedTake"] = Math.Clamp(request.Take, 1, 1000).ToString()
        };

        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "contacts",
                    Query = metadata["query"],
                    Take = Math.Clamp(request.Take, 1, 1000)
                },
                settings,
                cancellationToken);
            MergeMetadata(metadata, bridgeResult.Metadata);
            return bridgeResult.Success
                ? ContactDirectoryFetchResult.Ok(
                    bridgeResult.Message,
                    bridgeResult.Contacts ?? [],
                    metadata)
                : ContactDirectoryFetchResult.Fail(bridgeResult.Message, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge contact fetch failed. Falling back to in-process SDK loading.");
            metadata["sdkTransport"] = "dotnet";
        }

        var contextResult = CreateSdkContext(settings, metadata);
        if (!contextResult.Success)
        {
            return ContactDirectoryFetchResult.Fail(contextResult.Message, metadata);
        }

        var context = contextResult.Context!;
        try
        {
            // The raw request.Take is passed on unclamped, because ApplyDirectoryQueryAndTake
            // clamps it again to 1..1000 itself.
            var contactResult = TryReadContacts(context.SessionObject, metadata["query"], request.Take, cancellationToken, metadata);
            if (!contactResult.Success)
            {
                return ContactDirectoryFetchResult.Fail(contactResult.Message, metadata);
            }

            // TryReadContacts has already filtered, de-duplicated and capped the list. This second
            // pass uses the same rules, so "contactCountRaw" and "contactCount" both describe
            // lists that are already filtered.
            var filteredContacts = ApplyDirectoryQueryAndTake(contactResult.Contacts, metadata["query"], request.Take);
            metadata["contactCountRaw"] = contactResult.Contacts.Count.ToString();
            metadata["contactCount"] = filteredContacts.Count.ToString();
            return ContactDirectoryFetchResult.Ok(
                $"ACT! SDK Kontakte geladen ({filteredContacts.Count} Kontakte).",
                filteredContacts,
                metadata);
        }
        finally
        {
            context.Dispose();
        }
    }

    /// <summary>
    /// Contact list. The bridge action "contact-list" is used, and in the fallback only projections
    /// whose entity kind is "contact" are kept.
    /// </summary>
    public Task<ActDirectoryListFetchResult> FetchDetailedContactListAsync(
        ContactDirectoryFetchRequest request,
        CancellationToken cancellationToken)
        => FetchDetailedDirectoryListAsync(request, "contact-list", "contact", "ACT! Kontaktliste geladen", cancellationToken);

    /// <summary>
    /// Company list. The action "company-list" is used, and the fallback reads projections from the
    /// root object rather than from the session.
    /// </summary>
    public Task<ActDirectoryListFetchResult> FetchDetailedCompanyListAsync(
        ContactDirectoryFetchRequest request,
        CancellationToken cancellationToken)
        => FetchDetailedDirectoryListAsync(request, "company-list", "company", "ACT! Firmenliste geladen", cancellationToken);

    /// <summary>
    /// Finds up to three contacts or companies for an incoming number. The bridge gets the trimmed
    /// number with Take = 3. The fallback scores every known number against it, and ranks and trims
    /// the results locally.
    /// </summary>
    public async Task<ActDirectoryListFetchResult> LookupIncomingCallMatchAsync(
        string phoneNumber,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            // A blank number fails at once, before settings are read or any process is started.
            return ActDirectoryListFetchResult.Fail("ACT!-Lookup benötigt eine Rufnummer.");
        }

        var normalizedPhoneNumber = phoneNumber.Trim();
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["contactSourceEffective"] = "act-local",
            ["lookupPhoneNumber"] = normalizedPhoneNumber
        };

        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "phone-lookup",
                    Query = normalizedPhoneNumber,
                    Take = 3
                },
                settings,
                cancellationToken);
            MergeMetadata(metadata, bridgeResult.Metadata);
            return bridgeResult.Success
                ? ActDirectoryListFetchResult.Ok(
                    bridgeResult.Message,
                    bridgeResult.Items ?? [],
                    metadata)
                : ActDirectoryListFetchResult.Fail(bridgeResult.Message, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge phone lookup failed. Falling back to in-process SDK loading.");
            metadata["sdkTransport"] = "dotnet";
        }

        var contextResult = CreateSdkContext(settings, metadata);
        if (!contextResult.Success)
        {
            return ActDirectoryListFetchResult.Fail(contextResult.Message, metadata);
        }

        var context = contextResult.Context!;
        try
        {
            var contactProjectionResult = TryReadContactProjections(context.SessionObject, cancellationToken, metadata);
            var companyProjectionResult = TryReadCompanyProjections(context.RootObject, cancellationToken, metadata);
            // The lookup fails only when both the contact read and the company read fail, and then
            // with the contact read's message. If one side fails, an empty list stands in for it
            // and the other side is still searched.
            if (!contactProjectionResult.Success && !companyProjectionResult.Success)
            {
                return ActDirectoryListFetchResult.Fail(contactProjectionResult.Message, metadata);
            }

            var matches = FindBestPhoneLookupMatches(
                normalizedPhoneNumber,
                contactProjectionResult.Success ? contactProjectionResult.Projections : [],
                companyProjectionResult.Success ? companyProjectionResult.Projections : []);

            metadata["matchCount"] = matches.Count.ToString();
            // The matches are already ranked, so the first one is the best. Its kind and id go
            // into the metadata, and the id only when it is not blank.
            if (matches.Count > 0)
            {
                var bestMatch = matches.First();
                metadata["matchedEntityType"] = bestMatch.EntityType;
                if (!string.IsNullOrWhiteSpace(bestMatch.ExternalId))
                {
                    metadata["matchedEntityId"] = bestMatch.ExternalId!;
                }
            }

            // Finding no match is still a success. Only the message text and an empty item list
            // show the miss.
            return ActDirectoryListFetchResult.Ok(
                matches.Count > 0
                    ? $"ACT!-Treffer für {normalizedPhoneNumber} gefunden ({matches.Count} Treffer)."
                    : $"Kein passender ACT!-Treffer für {normalizedPhoneNumber} gefunden.",
                matches,
                metadata);
        }
        finally
        {
            context.Dispose();
        }
    }

    /// <summary>
    /// Shared body of the contact-list and company-list methods. The action is sent to the bridge,
    /// the entity kind picks the in-process reader, and the label starts the success message.
    /// </summary>
    private async Task<ActDirectoryListFetchResult> FetchDetailedDirectoryListAsync(
        ContactDirectoryFetchRequest request,
        string action,
        string entityKind,
        string successLabel,
        CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["contactSourceEffective"] = "act-local",
            ["query"] = string.IsNullOrWhiteSpace(request.Query) ? "*" : request.Query.Trim(),
            ["requestedTake"] = Math.Clamp(request.Take, 1, 1000).ToString(),
            ["actEntityKind"] = entityKind
        };

        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = action,
                    Query = metadata["query"],
                    Take = Math.Clamp(request.Take, 1, 1000)
                },
                settings,
                cancellationToken);
            MergeMetadata(metadata, bridgeResult.Metadata);
            return bridgeResult.Success
                ? ActDirectoryListFetchResult.Ok(
                    bridgeResult.Message,
                    bridgeResult.Items ?? [],
                    metadata)
                : ActDirectoryListFetchResult.Fail(bridgeResult.Message, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge {Action} failed. Falling back to in-process SDK loading.", action);
            metadata["sdkTransport"] = "dotnet";
        }

        var contextResult = CreateSdkContext(settings, metadata);
        if (!contextResult.Success)
        {
            return ActDirectoryListFetchResult.Fail(contextResult.Message, metadata);
        }

        var context = contextResult.Context!;
        try
        {
            // Companies are searched from the root object and contacts from the session object.
            // The "company" comparison ignores case, and every other value falls back to contacts.
            var projectionResult = string.Equals(entityKind, "company", StringComparison.OrdinalIgnoreCase)
                ? TryReadCompanyProjections(context.RootObject, cancellationToken, metadata)
                : TryReadContactProjections(context.SessionObject, cancellationToken, metadata);
            if (!projectionResult.Success)
            {
                return ActDirectoryListFetchResult.Fail(projectionResult.Message, metadata);
            }

            // Projections are mapped to list items before filtering, so the query also matches
            // fields that only list items have, such as the linked company id. "contactCountRaw"
            // counts projections before the filter.
            var items = ApplyDirectoryListQueryAndTake(
                projectionResult.Projections.Select(MapDirectoryListItem).ToArray(),
                metadata["query"],
                request.Take);
            metadata["contactCountRaw"] = projectionResult.Projections.Count.ToString();
            metadata["contactCount"] = items.Count.ToString();
            return ActDirectoryListFetchResult.Ok(
                $"{successLabel} ({items.Count} Einträge).",
                items,
                metadata);
        }
        finally
        {
            context.Dispose();
        }
    }

    /// <summary>
    /// Lists groups through the bridge only. The query and take are passed through without
    /// normalizing or clamping, and any exception becomes a failure with no metadata.
    /// </summary>
    public async Task<ActGroupListFetchResult> FetchGroupListAsync(
        string? query,
        int take,
        CancellationToken cancellationToken)
    {
        var settings = await _settingsStore.GetAsync(cancellationToken);
        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "groups",
                    Query = query,
                    Take = take
                },
                settings,
                cancellationToken);

            if (!bridgeResult.Success)
            {
                return ActGroupListFetchResult.Fail(bridgeResult.Message, bridgeResult.Metadata);
            }

            return ActGroupListFetchResult.Ok(
                bridgeResult.Message,
                bridgeResult.Groups ?? Array.Empty<ActGroupOption>(),
                bridgeResult.Metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge group listing failed.");
            return ActGroupListFetchResult.Fail("ACT! SDK Gruppen-Liste fehlgeschlagen: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Lists a group's members through the bridge only. The group id is trimmed and sent as the
    /// query. A blank id fails before settings are read.
    /// </summary>
    public async Task<ActDirectoryListFetchResult> FetchGroupMembersAsync(
        string groupId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(groupId))
        {
            return ActDirectoryListFetchResult.Fail("Gruppen-Mitglieder benötigen eine Gruppen-ID.");
        }

        var settings = await _settingsStore.GetAsync(cancellationToken);
        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "group-members",
                    Query = groupId.Trim()
                },
                settings,
                cancellationToken);

            return bridgeResult.Success
                ? ActDirectoryListFetchResult.Ok(
                    bridgeResult.Message,
                    bridgeResult.Items ?? Array.Empty<ActDirectoryListItem>(),
                    bridgeResult.Metadata)
                : ActDirectoryListFetchResult.Fail(bridgeResult.Message, bridgeResult.Metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge group member listing failed.");
            return ActDirectoryListFetchResult.Fail("ACT! SDK Gruppen-Mitglieder fehlgeschlagen: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Creates a follow-up activity through the bridge, guarded by the outcome store. The key "abc"
    /// becomes the dedupe key "activity:abc", so activity keys and call-history keys live in
    /// different namespaces. There is no in-process route.
    /// </summary>
    public async Task<ConnectorActionResult> CreateFollowUpActivityAsync(
        ActActivityCreateRequest request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.ActivityKey))
        {
            return ConnectorActionResult.Fail("ACT! Tätigkeit benötigt einen Activity-Key.");
        }

        if (string.IsNullOrWhiteSpace(request.PhoneNumber))
        {
            return ConnectorActionResult.Fail("ACT! Tätigkeit benötigt eine Rufnummer für die Kontakt-Verknüpfung.");
        }

        // Only the outcome "created" blocks a repeat. A stored "no-match", or no entry at all,
        // lets the request reach the bridge again.
        var dedupeKey = "activity:" + request.ActivityKey;
        var previousOutcome = await _actCallHistoryStore.GetOutcomeAsync(dedupeKey, cancellationToken);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["activityKey"] = request.ActivityKey,
            ["externalCallId"] = request.ExternalCallId,
            ["phoneNumber"] = request.PhoneNumber,
            ["scheduledForUserId"] = request.ScheduledForUserId,
            ["priority"] = request.Priority
        };

        if (string.Equals(previousOutcome, "created", StringComparison.OrdinalIgnoreCase))
        {
            metadata["activitySkipped"] = "duplicate";
            // A duplicate returns success with an empty message. "activitySkipped" = "duplicate"
            // in the metadata is the only sign that nothing was sent.
            return ConnectorActionResult.Ok(string.Empty, metadata);
        }

        var settings = await _settingsStore.GetAsync(cancellationToken);
        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "activity",
                    ActivityRequest = request
                },
                settings,
                cancellationToken);
            MergeMetadata(metadata, bridgeResult.Metadata);
            if (!bridgeResult.Success)
            {
                return ConnectorActionResult.Fail(bridgeResult.Message, metadata);
            }

            // The queue context stored with the outcome always uses HistoryTypeId 0 and the fixed
            // entry kind "follow-up-activity". The external call id and subject are trimmed, and
            // blank ones become null.
            var queueContext = new ActHistoryQueueContext
            {
                ExternalCallId = string.IsNullOrWhiteSpace(request.ExternalCallId) ? null : request.ExternalCallId.Trim(),
                PhoneNumber = request.PhoneNumber.Trim(),
                EntryKind = "follow-up-activity",
                Source = "LormeVio Follow-up",
                Regarding = string.IsNullOrWhiteSpace(request.Subject) ? null : request.Subject.Trim(),
                HistoryTypeId = 0
            };
            // The bridge reports that no contact matched the number by returning "activitySkipped"
            // = "no-match" in its metadata, which the merge above copied in. That case is stored
            // as "no-match" so a later call can try again.
            if (string.Equals(metadata.GetValueOrDefault("activitySkipped"), "no-match", StringComparison.OrdinalIgnoreCase))
            {
                await _actCallHistoryStore.RememberAsync(dedupeKey, "no-match", null, queueContext, cancellationToken);
                return ConnectorActionResult.Ok(bridgeResult.Message, metadata);
            }

            // "created" is stored even when the bridge returned no history id, so later calls with
            // the same key are still skipped as duplicates.
            await _actCallHistoryStore.RememberAsync(dedupeKey, "created", bridgeResult.HistoryId, queueContext, cancellationToken);
            if (!string.IsNullOrWhiteSpace(bridgeResult.HistoryId))
            {
                metadata["actActivityId"] = bridgeResult.HistoryId;
            }

            return ConnectorActionResult.Ok(bridgeResult.Message, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge activity creation failed.");
            return ConnectorActionResult.Fail("ACT!-Tätigkeit konnte nicht angelegt werden: " + ex.GetBaseException().Message, metadata);
        }
    }

    /// <summary>
    /// Writes a call history entry at most once per history key. The bridge is tried first. On an
    /// exception, the in-process route matches the phone number against contacts and companies and
    /// calls CreateHistory on the matches.
    /// </summary>
    public async Task<ConnectorActionResult> CreateCallHistoryAsync(
    ActCallHistoryRequest request,
    CancellationToken cancellationToken)
    {
        // The history key is needed before anything else, because it is both the dedupe key in the
        // outcome store and the key sent to the bridge.
        var historyKey = ResolveHistoryKey(request);
        if (string.IsNullOrWhiteSpace(historyKey))
        {
            return ConnectorActionResult.Fail("ACT! Historie benötigt einen History-Key oder eine ExternalCallId.");
        }

        if (string.IsNullOrWhiteSpace(request.PhoneNumber))
        {
            // A blank phone number returns success with an empty message and no metadata. Nothing
            // is sent and no outcome is stored, because a history cannot be linked to any record
            // without a number.
            return ConnectorActionResult.Ok(string.Empty);
        }

        // As with activities, only a previous "created" short-circuits. A previous "no-match" lets
        // the call retry and is reported below as "previousHistoryOutcome".
        var previousOutcome = await _actCallHistoryStore.GetOutcomeAsync(historyKey, cancellationToken);
        if (string.Equals(previousOutcome, "created", StringComparison.OrdinalIgnoreCase))
        {
            return ConnectorActionResult.Ok(
                "ACT! Historie wurde für diesen Anruf bereits verarbeitet.",
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["historyKey"] = historyKey,
                    ["externalCallId"] = request.ExternalCallId,
                    ["phoneNumber"] = request.PhoneNumber,
                    ["historySkipped"] = "duplicate"
                });
        }

        var settings = await _settingsStore.GetAsync(cancellationToken);
        // The history type id is resolved once here and used in three places: the queue context,
        // the metadata and the bridge request.
        var requestedHistoryTypeId = ResolveRequestedHistoryTypeId(request, settings);
        var queueContext = BuildQueueContext(request, requestedHistoryTypeId);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["historyKey"] = historyKey,
            ["externalCallId"] = request.ExternalCallId,
            ["phoneNumber"] = request.PhoneNumber,
            ["direction"] = request.Direction,
            ["requestedActHistoryTypeId"] = requestedHistoryTypeId.ToString()
        };
        if (!string.IsNullOrWhiteSpace(previousOutcome))
        {
            metadata["previousHistoryOutcome"] = previousOutcome!;
        }

        try
        {
            // The request is rebuilt with the resolved HistoryKey and HistoryTypeId, so the script
            // works with the same key and type that the store and metadata use, even when the
            // caller left them empty.
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "history",
                    HistoryTypeId = requestedHistoryTypeId,
                    HistoryRequest = new ActCallHistoryRequest
                    {
                        ExternalCallId = request.ExternalCallId,
                        HistoryKey = historyKey,
                        EntryKind = request.EntryKind,
                        PhoneNumber = request.PhoneNumber,
                        Direction = request.Direction,
                        StartedAt = request.StartedAt,
                        AnsweredAt = request.AnsweredAt,
                        EndedAt = request.EndedAt,
                        DurationSeconds = request.DurationSeconds,
                        Source = request.Source,
                        ExternalRecordingId = request.ExternalRecordingId,
                        HistoryTypeId = requestedHistoryTypeId,
                        Regarding = request.Regarding,
                        Details = request.Details
                    }
                },
                settings,
                cancellationToken);
            MergeMetadata(metadata, bridgeResult.Metadata);
            if (!bridgeResult.Success)
            {
                return ConnectorActionResult.Fail(bridgeResult.Message, metadata);
            }

            // A "no-match" reported by the script arrives as "historySkipped" in the merged
            // metadata. It is stored so that a later call with the same key is allowed to try
            // again.
            if (string.Equals(metadata.GetValueOrDefault("historySkipped"), "no-match", StringComparison.OrdinalIgnoreCase))
            {
                await _actCallHistoryStore.RememberAsync(historyKey, "no-match", null, queueContext, cancellationToken);
                return ConnectorActionResult.Ok(bridgeResult.Message, metadata);
            }

            // "created" is stored whenever the bridge succeeded without a no-match, even if no
            // history id came back.
            await _actCallHistoryStore.RememberAsync(historyKey, "created", bridgeResult.HistoryId, queueContext, cancellationToken);
            if (!string.IsNullOrWhiteSpace(bridgeResult.HistoryId))
            {
                metadata["actHistoryId"] = bridgeResult.HistoryId;
            }

            return ConnectorActionResult.Ok(bridgeResult.Message, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge history creation failed. Falling back to in-process SDK loading.");
            metadata["sdkTransport"] = "dotnet";
        }

        // The in-process route repeats the bridge's job by hand. It logs in, reads contact and
        // company projections, picks targets by phone number, and calls CreateHistory through
        // reflection.
        var contextResult = CreateSdkContext(settings, metadata);
        if (!contextResult.Success)
        {
            return ConnectorActionResult.Fail(contextResult.Message, metadata);
        }

        var context = contextResult.Context!;
        try
        {
            var contactProjectionResult = TryReadContactProjections(context.SessionObject, cancellationToken, metadata);
            var companyProjectionResult = TryReadCompanyProjections(context.RootObject, cancellationToken, metadata);
            if (!contactProjectionResult.Success && !companyProjectionResult.Success)
            {
                return ConnectorActionResult.Fail(contactProjectionResult.Message, metadata);
            }

            // Targets are all contacts and companies with a number that has the same digits, or
            // where one number is a suffix of the other with at least 7 digits in common. Contacts
            // come before companies.
            var matchingTargets = FindMatchingHistoryTargets(
                contactProjectionResult.Success ? contactProjectionResult.Projections : [],
                companyProjectionResult.Success ? companyProjectionResult.Projections : [],
                request.PhoneNumber);
            metadata["historyTargetCount"] = matchingTargets.Count.ToString();
            // With no target, the call ends as a success with an empty message and the outcome
            // "no-match", the same as a no-match reported by the bridge.
            if (matchingTargets.Count == 0)
            {
                metadata["historySkipped"] = "no-match";
                await _actCallHistoryStore.RememberAsync(historyKey, "no-match", null, queueContext, cancellationToken);
                return ConnectorActionResult.Ok(string.Empty, metadata);
            }

            // A failure here (missing manager, unreadable lists or history types, or no usable
            // CreateHistory signature) stores no outcome. The next call with the same key
            // therefore tries again.
            if (!TryCreateHistory(context.RootObject, context.SessionObject, matchingTargets, request, settings, metadata, out var historyId, out var message))
            {
                return ConnectorActionResult.Fail(message, metadata);
            }

            await _actCallHistoryStore.RememberAsync(historyKey, "created", historyId, queueContext, cancellationToken);
            if (!string.IsNullOrWhiteSpace(historyId))
            {
                metadata["actHistoryId"] = historyId!;
            }

            return ConnectorActionResult.Ok(message, metadata);
        }
        finally { context.Dispose(); }
    }

    /// <summary>
    /// Creates a local contact through the bridge only. All text fields are trimmed and nulls
    /// become empty strings, and either a last name or a company is required.
    /// </summary>
    public async Task<ConnectorActionResult> CreateContactAsync(
        ActLocalContactCreateRequest request,
        CancellationToken cancellationToken)
    {
        if (request is null)
        {
            return ConnectorActionResult.Fail("Kontakt anlegen benötigt einen Request.");
        }

        var firstName = request.FirstName?.Trim() ?? string.Empty;
        var lastName = request.LastName?.Trim() ?? string.Empty;
        var company = request.Company?.Trim() ?? string.Empty;
        var businessPhone = request.BusinessPhone?.Trim() ?? string.Empty;
        var mobilePhone = request.MobilePhone?.Trim() ?? string.Empty;
        var emailAddress = request.EmailAddress?.Trim() ?? string.Empty;

        // A request with only a first name, phone or e-mail is rejected. A last name or a company
        // must be given.
        if (string.IsNullOrWhiteSpace(lastName) && string.IsNullOrWhiteSpace(company))
        {
            return ConnectorActionResult.Fail("Bitte mindestens Nachname oder Firma angeben.");
        }

        var settings = await _settingsStore.GetAsync(cancellationToken);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["contactSourceEffective"] = "act-local"
        };
        try
        {
            var bridgeResult = await InvokePowerShellBridgeAsync(
                new ActPowerShellRequest
                {
                    Action = "create-contact",
                    ContactRequest = new ActLocalContactCreateRequest
                    {
                        FirstName = firstName,
                        LastName = lastName,
                        Company = company,
                        BusinessPhone = businessPhone,
                        MobilePhone = mobilePhone,
                        EmailAddress = emailAddress
                    }
                },
                settings,
                cancellationToken);
            MergeMetadata(metadata, bridgeResult.Metadata);
            return bridgeResult.Success
                ? ConnectorActionResult.Ok(bridgeResult.Message, metadata)
                : ConnectorActionResult.Fail(bridgeResult.Message, metadata);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! PowerShell bridge contact creation failed.");
            // The exception path adds "sdkTransport" = "dotnet" and returns a failure straight
            // away, without any in-process attempt.
            metadata["sdkTransport"] = "dotnet";
            return ConnectorActionResult.Fail("ACT!-Kontakt konnte nicht über die PowerShell-Bridge angelegt werden: " + ex.GetBaseException().Message, metadata);
        }
    }

    /// <summary>
    /// Copies every source entry into the target, so bridge metadata wins on any key collision. A
    /// null source leaves the target as it is. Because the target's comparer ignores case, "Query"
    /// from the bridge replaces "query".
    /// </summary>
    private static void MergeMetadata(
        IDictionary<string, string> target,
        IReadOnlyDictionary<string, string>? source)
    {
        if (source is null)
        {
            return;
        }

        foreach (var item in source)
        {
            target[item.Key] = item.Value;
        }
    }

    /// <summary>
    /// Turns a projection into a list item. Blank numbers are dropped, the rest are trimmed and
    /// de-duplicated case-insensitively in their original order, and the first one becomes the
    /// primary number.
    /// </summary>
    private static ActDirectoryListItem MapDirectoryListItem(ActContactProjection projection)
    {
        var phoneNumbers = projection.Numbers
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A GUID entity id is preferred as the external id and written in the "D" format (36
        // characters with hyphens). The contact's own ExternalId is used only when no GUID was
        // resolved.
        var externalId = projection.EntityId?.ToString("D");
        if (string.IsNullOrWhiteSpace(externalId))
        {
            externalId = projection.Contact.ExternalId;
        }

        return new ActDirectoryListItem(
            projection.EntityKind,
            projection.Contact.Name,
            projection.CompanyName,
            phoneNumbers.FirstOrDefault(),
            phoneNumbers,
            projection.Contact.Email,
            projection.Contact.Info,
            externalId,
            projection.LinkedCompanyId?.ToString("D"),
            projection.Contact.Starred);
    }

    /// <summary>
    /// Filters list items by a case-insensitive substring query, unless the query is "*" or blank.
    /// Items with no phone numbers are removed, and the first item for each identity is kept, up to
    /// the clamped take.
    /// </summary>
    private static IReadOnlyCollection<ActDirectoryListItem> ApplyDirectoryListQueryAndTake(
        IReadOnlyCollection<ActDirectoryListItem> items,
        string query,
        int take)
    {
        var normalizedQuery = string.IsNullOrWhiteSpace(query) ? "*" : query.Trim();

        IReadOnlyCollection<ActDirectoryListItem> filteredItems = items;
        if (!string.Equals(normalizedQuery, "*", StringComparison.Ordinal))
        {
            filteredItems = items
                .Where(item => DirectoryListItemMatchesQuery(item, normalizedQuery))
                .ToArray();
        }

        // Identity is kind plus external id when one exists, otherwise kind, name and primary
        // number. For example, two "contact" items with the id "x" collapse into one, and the
        // earlier one is kept.
        return filteredItems
            .Where(item => item.PhoneNumbers.Count > 0)
            .GroupBy(
                item => !string.IsNullOrWhiteSpace(item.ExternalId)
                    ? $"{item.EntityType}|{item.ExternalId}"
                    : $"{item.EntityType}|{item.Name}|{item.PrimaryNumber}",
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(Math.Clamp(take, 1, 1000))
            .ToArray();
    }

    /// <summary>
    /// An item matches if any of its scalar fields or any of its phone numbers contains the query,
    /// ignoring case. The phone numbers are checked only after all scalar fields miss.
    /// </summary>
    private static bool DirectoryListItemMatchesQuery(
        ActDirectoryListItem item,
        string query)
    {
        if (ContainsValue(item.EntityType, query)
            || ContainsValue(item.Name, query)
            || ContainsValue(item.CompanyName, query)
            || ContainsValue(item.PrimaryNumber, query)
            || ContainsValue(item.Email, query)
            || ContainsValue(item.Info, query)
            || ContainsValue(item.ExternalId, query)
            || ContainsValue(item.LinkedCompanyId, query))
        {
            return true;
        }

        return item.PhoneNumbers.Any(number => ContainsValue(number, query));
    }

    /// <summary>
    /// Same filtering as for list items, but for plain directory entries. Entries without a Number
    /// are removed, and de-duplication uses Name and Number only. For example, "Ann|123" and
    /// "ANN|123" collapse into one.
    /// </summary>
    private static IReadOnlyCollection<ContactDirectoryEntryResponse> ApplyDirectoryQueryAndTake(
    IReadOnlyCollection<ContactDirectoryEntryResponse> contacts,
    string query,
    int take)
    {
        var normalizedQuery = string.IsNullOrWhiteSpace(query) ? "*" : query.Trim();

        IReadOnlyCollection<ContactDirectoryEntryResponse> filteredContacts = contacts;
        if (!string.Equals(normalizedQuery, "*", StringComparison.Ordinal))
        {
            filteredContacts = contacts
                .Where(contact => ContactMatchesQuery(contact, normalizedQuery))
                .ToArray();
        }

        return filteredContacts
            .Where(contact => !string.IsNullOrWhiteSpace(contact.Number))
            .GroupBy(contact => contact.Name + "|" + contact.Number, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(Math.Clamp(take, 1, 1000))
            .ToArray();
    }

    /// <summary>
    /// Checks the entry's name, the three number fields, e-mail, info and external id. The record
    /// URL and the starred flag are never searched.
    /// </summary>
    private static bool ContactMatchesQuery(ContactDirectoryEntryResponse contact, string query)
    {
        return ContainsValue(contact.Name, query)
            || ContainsValue(contact.Number, query)
            || ContainsValue(contact.Phone, query)
            || ContainsValue(contact.Mobile, query)
            || ContainsValue(contact.Email, query)
            || ContainsValue(contact.Info, query)
            || ContainsValue(contact.ExternalId, query);
    }

    /// <summary>
    /// A null or whitespace value never matches. The query is matched literally, so "*" inside a
    /// longer query such as "a*" is not a wildcard here.
    /// </summary>
    private static bool ContainsValue(string? value, string query)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a logged-in in-process session. The steps run in order: check the username, resolve
    /// the connection options, resolve and load the assembly, create a root object, then
    /// authenticate. The first failing step returns its message, and every step that succeeds adds
    /// diagnostics to the metadata.
    /// </summary>
    private (bool Success, string Message, ActSdkSessionContext? Context) CreateSdkContext(
    ConnectorSettings settings,
    Dictionary<string, string> metadata)
    {
        if (string.IsNullOrWhiteSpace(settings.ActSdkUsername))
        {
            return (false, "ACT! SDK Benutzername ist nicht konfiguriert.", null);
        }

        if (!TryResolveConnectionOptions(settings, metadata, out var connectionOptions, out var connectionError))
        {
            return (false, connectionError, null);
        }

        // The configured path goes through ActFrameworkAssemblyLocator, which writes the resolved
        // path back into assemblyPath. That resolved path is the one that is logged and loaded.
        var assemblyPath = settings.ActSdkAssemblyPath!;

        if (!ActFrameworkAssemblyLocator.TryResolveAssemblyPath(assemblyPath, out assemblyPath, out var resolveError))
        {
            return (false, resolveError, null);
        }

        metadata["sdkAssemblyPath"] = assemblyPath;

        Assembly assembly;
        try
        {
            // Assembly.LoadFrom loads the file into the default load context, so repeated
            // fallbacks within the same process reuse the assembly already loaded from that path.
            assembly = Assembly.LoadFrom(assemblyPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ACT! SDK assembly could not be loaded from {AssemblyPath}.", assemblyPath);
            return (false, "ACT! SDK Assembly konnte nicht geladen werden: " + ex.Message, null);
        }

        if (!TryCreateRootObject(assembly, settings.ActSdkPreferredTypeName, out var rootObject, out var rootType, out var rootError))
        {
            return (false, rootError, null);
        }

        metadata["sdkRootType"] = rootType!.FullName ?? rootType.Name;

        if (!TryAuthenticate(rootObject!, connectionOptions!, out var sessionObject, out var loginMethodName, out var loginError))
        {
            return (false, loginError, null);
        }

        metadata["sdkLoginMethod"] = loginMethodName;
        metadata["sdkSessionType"] = sessionObject!.GetType().FullName ?? sessionObject.GetType().Name;
        // Both objects are handed to the session context. The caller must dispose it, which the
        // public methods do in their finally blocks.
        return (true, "OK", new ActSdkSessionContext(rootObject!, sessionObject!));
    }

    /// <summary>
    /// Combines the configured credentials with the optional pad connection file. A database name
    /// from the settings overrides the pad's database name. Host, location, type and pad path come
    /// only from the pad file and are empty strings when there is none.
    /// </summary>
    private static bool TryResolveConnectionOptions(
        ConnectorSettings settings,
        Dictionary<string, string> metadata,
        out ActSdkConnectionOptions? connectionOptions,
        out string error)
    {
        ActPadConnectionInfo? actPadInfo;
        // The locator can succeed with null info when no pad file is configured. In that case only
        // the settings supply values, and no pad metadata is written.
        if (!ActPadFileLocator.TryResolveConnectionInfo(settings.ActPadFilePath, out actPadInfo, out error))
        {
            connectionOptions = null;
            return false;
        }

        if (actPadInfo is not null)
        {
            metadata["actPadFilePath"] = actPadInfo.PadFilePath;
            if (!string.IsNullOrWhiteSpace(actPadInfo.DatabaseName))
            {
                metadata["actPadDatabase"] = actPadInfo.DatabaseName;
            }

            if (!string.IsNullOrWhiteSpace(actPadInfo.Host))
            {
                metadata["actPadHost"] = actPadInfo.Host;
            }

            if (!string.IsNullOrWhiteSpace(actPadInfo.Location))
            {
                metadata["actPadLocation"] = actPadInfo.Location;
            }

            if (!string.IsNullOrWhiteSpace(actPadInfo.Type))
            {
                metadata["actPadType"] = actPadInfo.Type;
            }
        }

        // Username and password are trimmed before use. The null-forgiving operators assume both
        // settings are present. CreateSdkContext checks the username, but not the password.
        var effectiveUsername = settings.ActSdkUsername!.Trim();
        var effectivePassword = settings.ActSdkPassword!.Trim();
        var effectiveDatabaseName = !string.IsNullOrWhiteSpace(settings.ActSdkDatabase)
            ? settings.ActSdkDatabase.Trim()
            : actPadInfo?.DatabaseName ?? string.Empty;

        connectionOptions = new ActSdkConnectionOptions(
            effectiveUsername,
            effectivePassword,
            effectiveDatabaseName,
            actPadInfo?.Host ?? string.Empty,
            actPadInfo?.Location ?? string.Empty,
            actPadInfo?.Type ?? string.Empty,
            actPadInfo?.PadFilePath ?? string.Empty);

        if (!string.IsNullOrWhiteSpace(connectionOptions.DatabaseName))
        {
            metadata["sdkDatabase"] = connectionOptions.DatabaseName;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Looks for a type in the assembly that it can instantiate as the SDK entry point. Candidates
    /// are tried in order: the configured type name (looked up ignoring case), the known root
    /// names, then every exported concrete type whose name contains Framework, Session or
    /// Application.
    /// </summary>
    private bool TryCreateRootObject(
        Assembly assembly,
        string? preferredTypeName,
        out object? rootObject,
        out Type? rootType,
        out string error)
    {
        var candidateTypes = new List<Type>();

        if (!string.IsNullOrWhiteSpace(preferredTypeName))
        {
            var preferredType = assembly.GetType(preferredTypeName.Trim(), false, true);
            if (preferredType is not null)
            {
                candidateTypes.Add(preferredType);
            }
        }

        candidateTypes.AddRange(
            KnownRootTypeNames
                .Select(typeName => assembly.GetType(typeName, false, true))
                .Where(type => type is not null)
                .Select(type => type!));

        candidateTypes.AddRange(
            assembly.GetExportedTypes()
                .Where(type => !type.IsAbstract
                               && !type.IsInterface
                               && (type.Name.Contains("Framework", StringComparison.OrdinalIgnoreCase)
                                   || type.Name.Contains("Session", StringComparison.OrdinalIgnoreCase)
                                   || type.Name.Contains("Application", StringComparison.OrdinalIgnoreCase))));

        // Distinct keeps the first occurrence of each type, so a preferred type that also appears
        // in the later lists is still tried first, and only once.
        foreach (var type in candidateTypes.Distinct())
        {
            if (TryCreateTypeInstance(type, out rootObject))
            {
                rootType = type;
                error = string.Empty;
                return true;
            }
        }

        rootObject = null;
        rootType = null;
        error = "ACT! SDK Einstiegspunkt konnte nicht erstellt werden. Optional einen bevorzugten Typnamen setzen.";
        return false;
    }

    /// <summary>
    /// Tries three ways to get an instance, in order: a non-null public static Instance, Current or
    /// Default property, then a parameterless static method named GetInstance, Create,
    /// CreateInstance or Current, then a public parameterless constructor.
    /// </summary>
    private static bool TryCreateTypeInstance(Type type, out object? instance)
    {
        foreach (var propertyName in new[] { "Instance", "Current", "Default" })
        {
            var property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (property is null || !property.CanRead)
            {
                continue;
            }

            // Only the constructor route is inside a try/catch. An exception from a static
            // property or factory method passes through TryCreateRootObject and out of
            // CreateSdkContext.
            var value = property.GetValue(null);
            if (value is not null)
            {
                instance = value;
                return true;
            }
        }

        foreach (var methodName in new[] { "GetInstance", "Create", "CreateInstance", "Current" })
        {
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(method => string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase)
                                          && method.GetParameters().Length == 0);
            if (method is null)
            {
                continue;
            }

            var value = method.Invoke(null, null);
            if (value is not null)
            {
                instance = value;
                return true;
            }
        }

        try
        {
            var constructor = type.GetConstructor(Type.EmptyTypes);
            if (constructor is not null)
            {
                instance = constructor.Invoke(null);
                return true;
            }
        }
        catch
        {
            // Continue searching for another creation route.
        }

        instance = null;
        return false;
    }

    /// <summary>
    /// Logs in by calling the first login-like method whose parameters can all be filled from the
    /// connection options. Connection properties are set on the root object before any attempt, and
    /// on the resulting session afterwards. When no method works, the session is resolved without a
    /// login and the result is still success, with the method name "implicit".
    /// </summary>
    private static bool TryAuthenticate(
        object rootObject,
        ActSdkConnectionOptions connectionOptions,
        out object? sessionObject,
        out string loginMethodName,
        out string error)
    {
        ApplyConnectionProperties(rootObject, connectionOptions);
        // Overloads are ordered by parameter count, fewest first, so a parameterless Login() is
        // tried before LogOn(user, password, database).
        var loginMethods = rootObject.GetType()
            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .Where(method => LoginMethodNames.Contains(method.Name, StringComparer.OrdinalIgnoreCase))
            .OrderBy(method => method.GetParameters().Length)
            .ToArray();

        foreach (var method in loginMethods)
        {
            if (!TryBuildLoginArguments(method.GetParameters(), connectionOptions, out var args))
            {
                continue;
            }

            try
            {
                var result = method.Invoke(rootObject, args);
                // A method that returns false counts as a rejected login, and the next signature
                // is tried. An exception from Invoke is caught below and has the same effect.
                if (result is bool success && !success)
                {
                    continue;
                }

                // A non-bool return value is taken as the session. A void or true result means the
                // session has to be found as a property of the root object.
                sessionObject = result is not null && result is not bool
                    ? result
                    : ResolveSessionObject(rootObject);

                ApplyConnectionProperties(sessionObject, connectionOptions);

                loginMethodName = method.Name;
                error = string.Empty;
                return true;
            }
            catch
            {
                // Keep trying other login signatures.
            }
        }

        sessionObject = ResolveSessionObject(rootObject);
        ApplyConnectionProperties(sessionObject, connectionOptions);
        loginMethodName = "implicit";
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Returns the first non-null value among the Session, CurrentSession, ActiveSession and
    /// Context properties (names matched ignoring case). When none gives a value, the root object
    /// itself is used as the session.
    /// </summary>
    private static object? ResolveSessionObject(object rootObject)
    {
        foreach (var propertyName in SessionPropertyNames)
        {
            var property = rootObject.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null || !property.CanRead)
            {
                continue;
            }

            var value = property.GetValue(rootObject);
            if (value is not null)
            {
                return value;
            }
        }

        return rootObject;
    }

    /// <summary>
    /// Fills each parameter of a login signature by name. A non-string parameter must have a
    /// default value or the signature is rejected. Each string parameter is classified by
    /// substrings of its name into pad, user, password, database, host, location or type.
    /// Position-based rules cover unnamed cases: index 0 is the username, index 1 the password, and
    /// index 2 or later the database.
    /// </summary>
    private static bool TryBuildLoginArguments(
        ParameterInfo[] parameters,
        ActSdkConnectionOptions connectionOptions,
        out object?[] args)
    {
        args = new object?[parameters.Length];
        var usernameUsed = false;
        var passwordUsed = false;
        var databaseUsed = false;
        var hostUsed = false;
        var locationUsed = false;
        var typeUsed = false;
        var padUsed = false;

        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (parameter.ParameterType != typeof(string))
            {
                if (parameter.HasDefaultValue)
                {
                    args[i] = parameter.DefaultValue;
                    continue;
                }

                return false;
            }

            var name = parameter.Name ?? string.Empty;
            var isUsernameParameter = name.Contains("user", StringComparison.OrdinalIgnoreCase);
            var isPasswordParameter = name.Contains("pass", StringComparison.OrdinalIgnoreCase);
            // A parameter counts as the pad path if its name contains "pad". It also counts if a
            // pad path is known, it is the first of at least three parameters, and its name
            // contains "file" or "path". For example, LogOn(string padFile, string user, string
            // password) maps to the pad path, username and password.
            var isPadParameter = name.Contains("pad", StringComparison.OrdinalIgnoreCase)
                                 || (!string.IsNullOrWhiteSpace(connectionOptions.PadFilePath)
                                     && i == 0
                                     && parameters.Length >= 3
                                     && (name.Contains("file", StringComparison.OrdinalIgnoreCase)
                                         || name.Contains("path", StringComparison.OrdinalIgnoreCase)));
            var isDatabaseParameter = name.Contains("database", StringComparison.OrdinalIgnoreCase)
                                      || name.Contains("company", StringComparison.OrdinalIgnoreCase)
                                      || name.Contains("db", StringComparison.OrdinalIgnoreCase);
            var isHostParameter = name.Contains("host", StringComparison.OrdinalIgnoreCase)
                                  || name.Contains("server", StringComparison.OrdinalIgnoreCase)
                                  || name.Contains("machine", StringComparison.OrdinalIgnoreCase);
            var isLocationParameter = !isPadParameter && (name.Contains("location", StringComparison.OrdinalIgnoreCase)
                                                          || name.Contains("path", StringComparison.OrdinalIgnoreCase)
                                                          || name.Contains("folder", StringComparison.OrdinalIgnoreCase)
                                                          || name.Contains("directory", StringComparison.OrdinalIgnoreCase));
            var isTypeParameter = name.Contains("type", StringComparison.OrdinalIgnoreCase)
                                  || name.Contains("provider", StringComparison.OrdinalIgnoreCase)
                                  || name.Contains("engine", StringComparison.OrdinalIgnoreCase);

            if (isPadParameter)
            {
                if (string.IsNullOrWhiteSpace(connectionOptions.PadFilePath))
                {
                    // A signature that asks for a pad file is rejected when no pad path is known,
                    // so a method that needs one is never called with an empty value.
                    return false;
                }

                args[i] = connectionOptions.PadFilePath;
                padUsed = true;
            }
            else if (isUsernameParameter || (!usernameUsed && i == 0 && !isPasswordParameter && !isDatabaseParameter && !isHostParameter && !isLocationParameter && !isTypeParameter))
            {
                args[i] = connectionOptions.Username;
                usernameUsed = true;
            }
            else if (isPasswordParameter || (!passwordUsed && i == 1 && !isDatabaseParameter && !isHostParameter && !isLocationParameter && !isTypeParameter))
            {
                args[i] = connectionOptions.Password;
                passwordUsed = true;
            }
            else if (isDatabaseParameter || (!databaseUsed && i >= 2 && !isHostParameter && !isLocationParameter && !isTypeParameter))
            {
                args[i] = connectionOptions.DatabaseName;
                databaseUsed = true;
            }
            else if (isHostParameter)
            {
                args[i] = connectionOptions.Host;
                hostUsed = true;
            }
            else if (isLocationParameter)
            {
                args[i] = connectionOptions.Location;
                locationUsed = true;
            }
            else if (isTypeParameter)
            {
                args[i] = connectionOptions.Type;
                typeUsed = true;
            }
            else
            {
                // This is reached only when no rule fits, for example a fourth unnamed string
                // after the database has been used. The parameter's default value, or otherwise an
                // empty string, is passed.
                args[i] = parameter.HasDefaultValue ? parameter.DefaultValue : string.Empty;
            }
        }

        // Final checks reject any signature that names a pad, host/server, location/path or
        // type/provider parameter that the loop did not fill. Such a method is skipped rather than
        // called with a wrong value.
        if (!padUsed && parameters.Any(parameter => (parameter.Name ?? string.Empty).Contains("pad", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (!hostUsed && parameters.Any(parameter =>
                (parameter.Name ?? string.Empty).Contains("host", StringComparison.OrdinalIgnoreCase)
                || (parameter.Name ?? string.Empty).Contains("server", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (!locationUsed && parameters.Any(parameter =>
                (parameter.Name ?? string.Empty).Contains("location", StringComparison.OrdinalIgnoreCase)
                || ((parameter.Name ?? string.Empty).Contains("path", StringComparison.OrdinalIgnoreCase)
                    && !(parameter.Name ?? string.Empty).Contains("pad", StringComparison.OrdinalIgnoreCase))))
        {
            return false;
        }

        if (!typeUsed && parameters.Any(parameter =>
                (parameter.Name ?? string.Empty).Contains("type", StringComparison.OrdinalIgnoreCase)
                || (parameter.Name ?? string.Empty).Contains("provider", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Normalized connection values shared by the login argument builder, the property setters and
    /// the bridge request. Missing pad-derived parts are empty strings, never null.
    /// </summary>
    private sealed record ActSdkConnectionOptions(
        string Username,
        string Password,
        string DatabaseName,
        string Host,
        string Location,
        string Type,
        string PadFilePath);

    /// <summary>
    /// Reads contact projections from the session, keeps only their directory entries, then
    /// filters, de-duplicates and caps them with ApplyDirectoryQueryAndTake. When no contacts are
    /// found, it returns failure with an empty list.
    /// </summary>
    private (bool Success, string Message, IReadOnlyCollection<ContactDirectoryEntryResponse> Contacts) TryReadContacts(
        object sessionObject,
        string query,
        int take,
        CancellationToken cancellationToken,
        IDictionary<string, string> metadata)
    {
        var normalizedQuery = string.IsNullOrWhiteSpace(query) ? "*" : query.Trim();
        var contactProjectionResult = TryReadContactProjections(sessionObject, cancellationToken, metadata);
        if (!contactProjectionResult.Success)
        {
            return (false, contactProjectionResult.Message, Array.Empty<ContactDirectoryEntryResponse>());
        }

        var filteredContacts = ApplyDirectoryQueryAndTake(
            contactProjectionResult.Projections.Select(item => item.Contact).ToArray(),
            normalizedQuery,
            take);

        return (true, $"ACT! SDK Kontakte gelesen ({filteredContacts.Count}).", filteredContacts);
    }

    /// <summary>
    /// Searches from the session object and keeps only projections whose entity kind is "contact".
    /// The path where they were found is recorded under "sdkContactSource".
    /// </summary>
    private (bool Success, string Message, IReadOnlyCollection<ActContactProjection> Projections) TryReadContactProjections(
        object sessionObject,
        CancellationToken cancellationToken,
        IDictionary<string, string> metadata)
    {
        return TryReadProjections(
            sessionObject,
            "session",
            "sdkContactSource",
            ContactMemberNames,
            ContactMethodNames,
            "ACT! SDK liefert keine lesbaren Kontakte oder Telefonnummern.",
            projection => string.Equals(projection.EntityKind, "contact", StringComparison.OrdinalIgnoreCase),
            cancellationToken,
            metadata);
    }

    /// <summary>
    /// Searches from the root object and keeps only projections whose entity kind is "company". The
    /// path where they were found is recorded under "sdkCompanySource".
    /// </summary>
    private (bool Success, string Message, IReadOnlyCollection<ActContactProjection> Projections) TryReadCompanyProjections(
        object rootObject,
        CancellationToken cancellationToken,
        IDictionary<string, string> metadata)
    {
        return TryReadProjections(
            rootObject,
            "root",
            "sdkCompanySource",
            CompanyMemberNames,
            CompanyMethodNames,
            "ACT! SDK liefert keine lesbaren Firmen oder Telefonnummern.",
            projection => string.Equals(projection.EntityKind, "company", StringComparison.OrdinalIgnoreCase),
            cancellationToken,
            metadata);
    }

    /// <summary>
    /// Does a breadth-first search of public instance properties, starting at the root node. At
    /// each node it first tries the node itself as an enumerable of records, then the named members
    /// and methods. The first node that yields any matching projection ends the search, and the
    /// path to it is recorded, for example "session.Contacts" or "root.Database.GetCompanies".
    /// </summary>
    private static (bool Success, string Message, IReadOnlyCollection<ActContactProjection> Projections) TryReadProjections(
        object rootNode,
        string rootPath,
        string metadataSourceKey,
        IReadOnlyCollection<string> memberNames,
        IReadOnlyCollection<string> methodNames,
        string emptyMessage,
        Func<ActContactProjection, bool> predicate,
        CancellationToken cancellationToken,
        IDictionary<string, string> metadata)
    {
        // Visited nodes are tracked by reference rather than by Equals, so objects that compare
        // equal are still explored, and a cycle back to a visited object is not followed.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var queue = new Queue<(object Node, int Depth, string Path)>();
        queue.Enqueue((rootNode, 0, rootPath));
        visited.Add(rootNode);

        var projections = new List<ActContactProjection>();
        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (node, depth, path) = queue.Dequeue();

            // Because projections are added only when at least one passes the predicate, a node
            // that fails here leaves the list unchanged for the member check below.
            if (TryReadProjectionFromEnumerable(node, projections, predicate))
            {
                metadata[metadataSourceKey] = path;
                break;
            }

            if (TryReadProjectionFromMembers(node, projections, memberNames, methodNames, predicate, out var sourceMember))
            {
                metadata[metadataSourceKey] = path + "." + sourceMember;
                break;
            }

            // Nodes at depth 3 are still checked for records but are not expanded, so at most four
            // levels (0 to 3) are searched.
            if (depth >= 3)
            {
                continue;
            }

            foreach (var property in node.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0))
            {
                if (!property.CanRead)
                {
                    continue;
                }

                object? value;
                try
                {
                    // A property getter that throws is skipped, so one broken SDK property does
                    // not end the search.
                    value = property.GetValue(node);
                }
                catch
                {
                    continue;
                }

                // Strings are excluded because they are enumerable collections of characters and
                // would be searched as if they were record lists.
                if (value is null || value is string || visited.Contains(value))
                {
                    continue;
                }

                visited.Add(value);
                queue.Enqueue((value, depth + 1, path + "." + property.Name));
            }
        }

        if (projections.Count == 0)
        {
            return (false, emptyMessage, Array.Empty<ActContactProjection>());
        }

        return (true, $"ACT! SDK Einträge gelesen ({projections.Count}).", projections);
    }

    /// <summary>
    /// Contact-only version of the member search, which fills plain directory entries. It tries the
    /// ContactMemberNames properties first, then the ContactMethodNames methods with the fewest
    /// parameters first, and stops at the first member that yields any contact.
    /// </summary>
    private static bool TryReadFromMembers(
        object node,
        ICollection<ContactDirectoryEntryResponse> target,
        out string sourceMember)
    {
        foreach (var memberName in ContactMemberNames)
        {
            var property = node.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null || !property.CanRead)
            {
                continue;
            }

            var value = property.GetValue(node);
            if (value is null)
            {
                continue;
            }

            if (TryReadFromEnumerable(value, target))
            {
                sourceMember = property.Name;
                return true;
            }
        }

        foreach (var methodName in ContactMethodNames)
        {
            var methods = node.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(method => string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(method => method.GetParameters().Length)
                .ToArray();

            foreach (var method in methods)
            {
                if (!TryBuildContactMethodArguments(method.GetParameters(), out var args))
                {
                    continue;
                }

                object? value;
                try
                {
                    value = method.Invoke(node, args);
                }
                catch
                {
                    continue;
                }

                if (value is null)
                {
                    continue;
                }

                if (TryReadFromEnumerable(value, target))
                {
                    sourceMember = method.Name;
                    return true;
                }
            }
        }

        sourceMember = string.Empty;
        return false;
    }

    /// <summary>
    /// Member search used by the graph walk. Properties are tried in list order, then methods by
    /// name in list order, with the fewest parameters first within each name. The name of the first
    /// member that yields a matching projection is returned.
    /// </summary>
    private static bool TryReadProjectionFromMembers(
        object node,
        ICollection<ActContactProjection> target,
        IReadOnlyCollection<string> memberNames,
        IReadOnlyCollection<string> methodNames,
        Func<ActContactProjection, bool> predicate,
        out string sourceMember)
    {
        foreach (var memberName in memberNames)
        {
            var property = node.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property is null || !property.CanRead)
            {
                continue;
            }

            // This property read is outside a try/catch, unlike the method invocation below, so a
            // throwing getter passes its exception to the caller.
            var value = property.GetValue(node);
            if (value is null)
            {
                continue;
            }

            if (TryReadProjectionFromEnumerable(value, target, predicate))
            {
                sourceMember = property.Name;
                return true;
            }
        }

        foreach (var methodName in methodNames)
        {
            var methods = node.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(method => string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(method => method.GetParameters().Length)
                .ToArray();

            foreach (var method in methods)
            {
                if (!TryBuildContactMethodArguments(method.GetParameters(), out var args))
                {
                    continue;
                }

                object? value;
                try
                {
                    // A method that throws is skipped and the next overload is tried.
                    value = method.Invoke(node, args);
                }
                catch
                {
                    continue;
                }

                if (value is null)
                {
                    continue;
                }

                if (TryReadProjectionFromEnumerable(value, target, predicate))
                {
                    sourceMember = method.Name;
                    return true;
                }
            }
        }

        sourceMember = string.Empty;
        return false;
    }

    /// <summary>
    /// Builds arguments for parameterless-style listing methods. A parameter's default value is
    /// used first. Otherwise an int gets 1000, a string gets an empty string and an array gets
    /// null. Any other parameter type without a default rejects the method.
    /// </summary>
    private static bool TryBuildContactMethodArguments(ParameterInfo[] parameters, out object?[] args)
    {
        args = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            if (parameter.HasDefaultValue)
            {
                args[i] = parameter.DefaultValue;
                continue;
            }

            if (parameter.ParameterType == typeof(int))
            {
                args[i] = 1000;
                continue;
            }

            if (parameter.ParameterType == typeof(string))
            {
                args[i] = string.Empty;
                continue;
            }

            if (parameter.ParameterType.IsArray)
            {
                args[i] = null;
                continue;
            }

            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps each non-null item to a directory entry and adds the ones that have a phone number. It
    /// returns true only if at least one was added. A string or a non-enumerable value is not
    /// treated as a list.
    /// </summary>
    private static bool TryReadFromEnumerable(
        object value,
        ICollection<ContactDirectoryEntryResponse> target)
    {
        if (value is not System.Collections.IEnumerable enumerable || value is string)
        {
            return false;
        }

        var anyContacts = false;
        foreach (var item in enumerable)
        {
            if (item is null)
            {
                continue;
            }

            if (!TryMapContact(item, out var contact))
            {
                continue;
            }

            target.Add(contact!);
            anyContacts = true;
        }

        return anyContacts;
    }

    /// <summary>
    /// Like TryReadFromEnumerable, but it produces projections and also applies the entity-kind
    /// predicate. Items are added only after they pass, so a false result means the target did not
    /// change.
    /// </summary>
    private static bool TryReadProjectionFromEnumerable(
        object value,
        ICollection<ActContactProjection> target,
        Func<ActContactProjection, bool> predicate)
    {
        if (value is not System.Collections.IEnumerable enumerable || value is string)
        {
            return false;
        }

        var anyProjections = false;
        foreach (var item in enumerable)
        {
            if (item is null)
            {
                continue;
            }

            if (!TryMapContactProjection(item, out var projection))
            {
                continue;
            }

            if (!predicate(projection!))
            {
                continue;
            }

            target.Add(projection!);
            anyProjections = true;
        }

        return anyProjections;
    }

    /// <summary>
    /// Maps any object with at least one phone-like property to a directory entry. Number is the
    /// first candidate and Phone the second, of at most three. Objects without any phone number are
    /// not treated as contacts.
    /// </summary>
    private static bool TryMapContact(object source, out ContactDirectoryEntryResponse? contact)
    {
        var phoneNumbers = BuildPhoneNumberCandidates(source)
            .Take(3)
            .ToArray();
        if (phoneNumbers.Length == 0)
        {
            contact = null;
            return false;
        }

        // The name falls back step by step: a full-name property, then first and last name joined
        // with a space, then the first phone number. For example, FirstName "Ana" with no last
        // name gives "Ana", and a nameless record with 0301234 is named "0301234".
        var name = GetFirstNonEmptyProperty(source, NamePropertyNames);
        if (string.IsNullOrWhiteSpace(name))
        {
            var firstName = GetFirstNonEmptyProperty(source, FirstNamePropertyNames);
            var lastName = GetFirstNonEmptyProperty(source, LastNamePropertyNames);
            name = string.Join(' ', new[] { firstName, lastName }.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = phoneNumbers[0];
        }

        var company = GetFirstNonEmptyProperty(source, CompanyPropertyNames);
        // Info carries the company name, when one is found, in front of a fixed SDK source label,
        // separated by " | ".
        var info = string.IsNullOrWhiteSpace(company) ? "ACT! SDK" : $"{company} | ACT! SDK";

        contact = new ContactDirectoryEntryResponse(
            Name: name,
            Number: phoneNumbers[0],
            Phone: phoneNumbers.ElementAtOrDefault(1),
            Mobile: GetStringProperty(source, "MobilePhone") ?? GetStringProperty(source, "Mobile"),
            Email: GetFirstNonEmptyProperty(source, EmailPropertyNames),
            Info: info,
            ExternalId: GetFirstNonEmptyProperty(source, ExternalIdPropertyNames),
            RecordUrl: GetFirstNonEmptyProperty(source, RecordUrlPropertyNames),
            Starred: GetBooleanProperty(source, "Starred")
                     || GetBooleanProperty(source, "Favorite")
                     || GetBooleanProperty(source, "IsFavorite"));
        return true;
    }

    /// <summary>
    /// Adds entity metadata to a mapped contact: the kind from the type name, a GUID id, a linked
    /// company id (contacts only), the full phone number list and the company name.
    /// </summary>
    private static bool TryMapContactProjection(object source, out ActContactProjection? projection)
    {
        if (!TryMapContact(source, out var contact))
        {
            projection = null;
            return false;
        }

        var entityKind = DetermineEntityKind(source);
        var entityId = TryResolveEntityId(source, entityKind);
        var linkedCompanyId = TryResolveLinkedCompanyId(source, entityKind);
        // Numbers are computed again without the three-item cap that TryMapContact applies, so
        // phone matching sees every number on the record.
        var numbers = BuildPhoneNumberCandidates(source);
        var companyName = GetFirstNonEmptyProperty(source, CompanyPropertyNames);

        // When no external id property was found but a GUID id was, the id in "D" format fills the
        // gap, so de-duplication and list items can rely on it.
        if (entityId.HasValue && string.IsNullOrWhiteSpace(contact!.ExternalId))
        {
            contact = contact with { ExternalId = entityId.Value.ToString("D") };
        }

        projection = new ActContactProjection(
            contact!,
            entityKind,
            entityId,
            linkedCompanyId,
            numbers,
            companyName);
        return true;
    }

    /// <summary>
    /// Collects phone candidates from the named scalar properties in NumberPropertyNames order,
    /// then from the items of any enumerable property whose name contains "Phone". Values are
    /// trimmed, blanks dropped and duplicates removed ignoring case, with the first occurrence kept
    /// in place.
    /// </summary>
    private static string[] BuildPhoneNumberCandidates(object source)
    {
        var values = new List<string>();
        foreach (var propertyName in NumberPropertyNames)
        {
            var value = GetStringProperty(source, propertyName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                values.Add(value!);
            }
        }

        // String properties are excluded here, because their characters would be enumerated one by
        // one. String phone properties are already covered by the named scalar lookup above.
        var enumerableProperties = source.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead
                               && property.GetIndexParameters().Length == 0
                               && property.Name.Contains("Phone", StringComparison.OrdinalIgnoreCase)
                               && typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType)
                               && property.PropertyType != typeof(string))
            .ToArray();

        foreach (var property in enumerableProperties)
        {
            if (property.GetValue(source) is not System.Collections.IEnumerable enumerable)
            {
                continue;
            }

            foreach (var item in enumerable)
            {
                var value = item?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    values.Add(value!);
                }
            }
        }

        return values
            .Select(value => value.Trim())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Creates a history entry in-process. It turns the matched targets into contact, company and
    /// group id lists, loads the SDK entity lists for them, picks a history type, and calls
    /// CreateHistory with dates, subject, details and the current user.
    /// </summary>
    private static bool TryCreateHistory(
    object rootObject,
    object sessionObject,
    IReadOnlyCollection<ActContactProjection> matchingTargets,
    ActCallHistoryRequest request,
    ConnectorSettings settings,
    Dictionary<string, string> metadata,
    out string? historyId,
    out string message)
    {
        historyId = null;
        if (!TryResolveManager(rootObject, sessionObject, "Histories", out var historiesManager))
        {
            message = "ACT! Histories-Manager wurde im lokalen Framework nicht gefunden.";
            return false;
        }

        var contactIds = matchingTargets
            .Where(target => string.Equals(target.EntityKind, "contact", StringComparison.OrdinalIgnoreCase) && target.EntityId.HasValue)
            .Select(target => target.EntityId!.Value)
            .Distinct()
            .ToArray();
        // Company ids include both matched companies and the companies linked from matched
        // contacts, so a call that matches a person also attaches the history to that person's
        // company.
        var companyIds = matchingTargets
            .Where(target => string.Equals(target.EntityKind, "company", StringComparison.OrdinalIgnoreCase) && target.EntityId.HasValue)
            .Select(target => target.EntityId!.Value)
            .Concat(matchingTargets
                .Where(target => target.LinkedCompanyId.HasValue)
                .Select(target => target.LinkedCompanyId!.Value))
            .Distinct()
            .ToArray();
        var groupIds = matchingTargets
            .Where(target => string.Equals(target.EntityKind, "group", StringComparison.OrdinalIgnoreCase) && target.EntityId.HasValue)
            .Select(target => target.EntityId!.Value)
            .Distinct()
            .ToArray();

        metadata["actHistoryContactCount"] = contactIds.Length.ToString();
        metadata["actHistoryCompanyCount"] = companyIds.Length.ToString();
        metadata["actHistoryGroupCount"] = groupIds.Length.ToString();

        // An empty id list is not an error. The list stays null and that kind of entity is simply
        // left out of the history.
        if (!TryResolveEntityList(rootObject, sessionObject, "Contacts", "GetContactsByID", contactIds, out var contactList))
        {
            message = "ACT! Kontakte konnten für die Historie nicht geladen werden.";
            return false;
        }

        if (!TryResolveEntityList(rootObject, sessionObject, "Companies", "GetCompaniesByID", companyIds, out var companyList))
        {
            message = "ACT! Firmen konnten für die Historie nicht geladen werden.";
            return false;
        }

        if (!TryResolveEntityList(rootObject, sessionObject, "Groups", "GetGroupsByID", groupIds, out var groupList))
        {
            message = "ACT! Gruppen konnten für die Historie nicht geladen werden.";
            return false;
        }

        // At least one of the three lists must be present. Otherwise no CreateHistory signature
        // could pass the context check, so this fails early with a clear message.
        if (contactList is null && companyList is null && groupList is null)
        {
            message = "ACT! Historie konnte keiner ACT!-Entitaet zugeordnet werden.";
            return false;
        }

        if (!TryResolveHistoryType(
                historiesManager!,
                ResolveRequestedHistoryTypeId(request, settings),
                metadata,
                out var historyType,
                out message))
        {
            return false;
        }

        var startDate = request.StartedAt.LocalDateTime;
        // The end time is EndedAt when given, otherwise the start plus the duration, with negative
        // durations treated as 0. For example, a start of 10:00:00 with 95 s gives 10:01:35. Both
        // times are converted to local DateTime for the SDK.
        var endDate = (request.EndedAt ?? request.StartedAt.AddSeconds(Math.Max(request.DurationSeconds, 0))).LocalDateTime;
        var regarding = BuildHistoryRegarding(request);
        var details = BuildHistoryDetails(request);
        if (!TryInvokeCreateHistory(
                historiesManager!,
                contactList,
                groupList,
                companyList,
                historyType!,
                startDate,
                endDate,
                regarding,
                details,
                TryResolveCurrentUserId(rootObject, sessionObject),
                metadata,
                out var history,
                out message))
        {
            return false;
        }

        // A null return from CreateHistory is still a success. In that case no type name or
        // history id is recorded.
        if (history is not null)
        {
            metadata["actHistoryInvoked"] = history.GetType().FullName + " via reflection";
        }

        if (history is not null)
        {
            // A GUID id property is preferred and formatted as "D". If none is found, the first
            // non-empty id-like property is used as text.
            historyId = TryGetGuidProperty(history, "ID", "Id", "HistoryID", "HistoryId")?.ToString("D")
                        ?? GetFirstNonEmptyProperty(history, "ID", "Id", "HistoryID", "HistoryId");
            metadata["actHistoryPersistMethod"] = "(autoPersist by CreateHistory)";
        }

        metadata["actHistoryRegarding"] = regarding;
        message = "ACT!-Historie wurde über das lokale Framework erstellt.";
        return true;
    }

    /// <summary>
    /// Tries to save a history object. It first tries a parameterless Update, Save, Persist or
    /// Commit on the history itself, then a one-parameter Update, Save, AddOrUpdate or Persist on
    /// the manager that accepts the history. The first call that does not throw is recorded in the
    /// metadata.
    /// </summary>
    private static void TryPersistHistory(
        object history,
        object historiesManager,
        IDictionary<string, string> metadata)
    {
        // Try methods directly on history object
        var historyMethodNames = new[] { "Update", "Save", "Persist", "Commit" };
        foreach (var name in historyMethodNames)
        {
            var m = history.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0)
                .FirstOrDefault();
            if (m is not null)
            {
                try { m.Invoke(history, null); metadata["actHistoryPersistMethod"] = "history." + m.Name + "()"; return; }
                catch { /* try next */ }
            }
        }

        // Try methods on Histories manager: Update(history) / Save(history)
        var managerMethodNames = new[] { "Update", "Save", "AddOrUpdate", "Persist" };
        foreach (var name in managerMethodNames)
        {
            var m = historiesManager.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)
                            && m.GetParameters().Length == 1
                            && m.GetParameters()[0].ParameterType.IsInstanceOfType(history))
                .FirstOrDefault();
            if (m is not null)
            {
                try { m.Invoke(historiesManager, [history]); metadata["actHistoryPersistMethod"] = "historiesManager." + m.Name + "(history)"; return; }
                catch { /* try next */ }
            }
        }

        metadata["actHistoryPersistMethod"] = "(keine Update/Save-Methode gefunden — vermutlich autoPersist im SDK)";
    }

    /// <summary>
    /// Builds the history subject. An explicit Regarding wins, then a recording label with the
    /// number. Otherwise the subject says whether the call was completed or only attempted, for
    /// example "Anruf versucht +4930123" for an unanswered call with zero duration.
    /// </summary>
    private static string BuildHistoryRegarding(ActCallHistoryRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Regarding))
        {
            return request.Regarding.Trim();
        }

        if (string.Equals(request.EntryKind, "recording", StringComparison.OrdinalIgnoreCase))
        {
            return ("Audio-Mitschnitt " + request.PhoneNumber).Trim();
        }

        var outcome = IsCompletedCall(request) ? "Anruf erfolgt" : "Anruf versucht";
        return (outcome + " " + request.PhoneNumber).Trim();
    }

    /// <summary>
    /// Explicit details win. Otherwise a line block lists kind, source, number, direction, start
    /// and duration, followed by the optional ids and answer or end times, joined with the
    /// platform's newline.
    /// </summary>
    private static string BuildHistoryDetails(ActCallHistoryRequest request)
    {
        if (!string.IsNullOrWhiteSpace(request.Details))
        {
            return request.Details.Trim();
        }

        var detailLines = new List<string>
        {
            "Art: " + request.EntryKind,
            "Quelle: " + request.Source,
            "Rufnummer: " + request.PhoneNumber,
            "Richtung: " + request.Direction,
            $"Start: {request.StartedAt:dd.MM.yyyy HH:mm:ss}",
            $"Dauer: {request.DurationSeconds}s"
        };

        if (!string.IsNullOrWhiteSpace(request.ExternalCallId))
        {
            detailLines.Add("ExternalCallId: " + request.ExternalCallId);
        }

        if (!string.IsNullOrWhiteSpace(request.ExternalRecordingId))
        {
            detailLines.Add("ExternalRecordingId: " + request.ExternalRecordingId);
        }

        if (request.AnsweredAt.HasValue)
        {
            detailLines.Add($"Angenommen: {request.AnsweredAt.Value:dd.MM.yyyy HH:mm:ss}");
        }

        if (request.EndedAt.HasValue)
        {
            detailLines.Add($"Ende: {request.EndedAt.Value:dd.MM.yyyy HH:mm:ss}");
        }

        return string.Join(Environment.NewLine, detailLines);
    }

    /// <summary>
    /// A non-blank HistoryKey wins, otherwise the trimmed ExternalCallId is used. For example,
    /// HistoryKey "  " with ExternalCallId " c1 " gives "c1". Empty means the request cannot be
    /// deduplicated.
    /// </summary>
    private static string ResolveHistoryKey(ActCallHistoryRequest request)
    {
        return !string.IsNullOrWhiteSpace(request.HistoryKey)
            ? request.HistoryKey.Trim()
            : request.ExternalCallId?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Chooses the history type id in order of precedence: an explicit id on the request, then the
    /// transcript type for recordings, then the completed or attempted type from the settings,
    /// depending on IsCompletedCall.
    /// </summary>
    private static int ResolveRequestedHistoryTypeId(
        ActCallHistoryRequest request,
        ConnectorSettings settings)
    {
        if (request.HistoryTypeId.HasValue)
        {
            return request.HistoryTypeId.Value;
        }

        if (string.Equals(request.EntryKind, "recording", StringComparison.OrdinalIgnoreCase))
        {
            return settings.ActTranscriptHistoryTypeId;
        }

        return IsCompletedCall(request)
            ? settings.ActHistoryTypeId
            : settings.ActAttemptedHistoryTypeId;
    }

    /// <summary>
    /// Snapshot of the request that is stored alongside the outcome. Each blank text field becomes
    /// null and the rest are trimmed.
    /// </summary>
    private static ActHistoryQueueContext BuildQueueContext(
        ActCallHistoryRequest request,
        int historyTypeId)
    {
        return new ActHistoryQueueContext
        {
            ExternalCallId = string.IsNullOrWhiteSpace(request.ExternalCallId) ? null : request.ExternalCallId.Trim(),
            PhoneNumber = string.IsNullOrWhiteSpace(request.PhoneNumber) ? null : request.PhoneNumber.Trim(),
            Direction = string.IsNullOrWhiteSpace(request.Direction) ? null : request.Direction.Trim(),
            EntryKind = string.IsNullOrWhiteSpace(request.EntryKind) ? null : request.EntryKind.Trim(),
            Source = string.IsNullOrWhiteSpace(request.Source) ? null : request.Source.Trim(),
            Regarding = string.IsNullOrWhiteSpace(request.Regarding) ? null : request.Regarding.Trim(),
            HistoryTypeId = historyTypeId
        };
    }

    /// <summary>
    /// A call counts as completed if it was answered, lasted more than 0 seconds, or ended after it
    /// started. For example, no answer time, duration 0 and EndedAt equal to StartedAt is an
    /// attempted call.
    /// </summary>
    private static bool IsCompletedCall(ActCallHistoryRequest request)
    {
        return request.AnsweredAt.HasValue
            || request.DurationSeconds > 0
            || (request.EndedAt.HasValue && request.EndedAt.Value > request.StartedAt);
    }

    /// <summary>
    /// Looks up a named property on the root object, then on the session object, and returns the
    /// first non-null value. Getter exceptions are treated as "not found".
    /// </summary>
    private static bool TryResolveManager(object rootObject, object sessionObject, string propertyName, out object? manager)
    {
        foreach (var candidate in new[] { rootObject, sessionObject })
        {
            if (!TryGetPropertyValue(candidate, propertyName, out var value) || value is null)
            {
                continue;
            }

            manager = value;
            return true;
        }

        manager = null;
        return false;
    }

    /// <summary>
    /// Loads SDK entity objects for GUID ids through a GetXByID method on the named manager. With
    /// no usable ids, it succeeds with a null list.
    /// </summary>
    private static bool TryResolveEntityList(
        object rootObject,
        object sessionObject,
        string managerPropertyName,
        string methodName,
        IReadOnlyCollection<Guid> ids,
        out object? entityList)
    {
        entityList = null;
        // Empty GUIDs are dropped and duplicates removed before calling, so an all-empty id list
        // counts as "no entities" rather than as a lookup.
        var distinctIds = ids.Where(id => id != Guid.Empty).Distinct().ToArray();
        if (distinctIds.Length == 0)
        {
            return true;
        }

        if (!TryResolveManager(rootObject, sessionObject, managerPropertyName, out var manager) || manager is null)
        {
            return false;
        }

        var methods = manager.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(method => string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(method => method.GetParameters().Length)
            .ToArray();

        foreach (var method in methods)
        {
            if (!TryBuildGetByIdsArguments(method.GetParameters(), distinctIds, out var args))
            {
                continue;
            }

            try
            {
                // The first overload that does not throw decides the result. A null return is a
                // failure, and the remaining overloads are not tried.
                entityList = method.Invoke(manager, args);
                return entityList is not null;
            }
            catch
            {
                // Try the next compatible SDK signature.
            }
        }

        return false;
    }

    /// <summary>
    /// Places the ids into a GetXByID signature. A Guid array gets the array, a single Guid
    /// parameter gets the id only when there is exactly one, and a generic type with one Guid
    /// argument gets a List&lt;Guid&gt;. Other parameters get their default value, false for bool,
    /// or null for reference and nullable types. The method succeeds only if the ids were placed
    /// somewhere.
    /// </summary>
    private static bool TryBuildGetByIdsArguments(ParameterInfo[] parameters, Guid[] ids, out object?[] args)
    {
        args = new object?[parameters.Length];
        var usedIds = false;
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            var parameterType = parameter.ParameterType;

            if (parameterType == typeof(Guid[]) || (parameterType.IsArray && parameterType.GetElementType() == typeof(Guid)))
            {
                args[i] = ids;
                usedIds = true;
                continue;
            }

            if (parameterType == typeof(Guid) && ids.Length == 1)
            {
                args[i] = ids[0];
                usedIds = true;
                continue;
            }

            if (parameterType.IsGenericType
                && parameterType.GetGenericArguments().Length == 1
                && parameterType.GetGenericArguments()[0] == typeof(Guid))
            {
                args[i] = ids.ToList();
                usedIds = true;
                continue;
            }

            if (parameter.HasDefaultValue)
            {
                args[i] = parameter.DefaultValue;
                continue;
            }

            if (parameterType == typeof(bool))
            {
                args[i] = false;
                continue;
            }

            if (!parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) is not null)
            {
                args[i] = null;
                continue;
            }

            // A required value-type parameter that none of the rules can fill rejects the
            // signature.
            return false;
        }

        return usedIds;
    }

    /// <summary>
    /// Picks the history type object to pass to CreateHistory. It uses the one whose id equals the
    /// requested id, else the one with id 1, else the first returned. For example, a request for 7
    /// with only types 1 and 3 present uses type 1, and "actHistoryTypeId" is "1".
    /// </summary>
    private static bool TryResolveHistoryType(
        object historiesManager,
        int requestedHistoryTypeId,
        Dictionary<string, string> metadata,
        out object? historyType,
        out string error)
    {
        historyType = null;
        error = string.Empty;

        var getMethod = historiesManager.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(candidate => string.Equals(candidate.Name, "GetHistoryTypes", StringComparison.OrdinalIgnoreCase)
                                         && candidate.GetParameters().Length == 0);
        if (getMethod is null)
        {
            error = "ACT! History-Typen konnten nicht geladen werden.";
            return false;
        }

        object? historyTypeList;
        try
        {
            historyTypeList = getMethod.Invoke(historiesManager, null);
        }
        catch (Exception ex)
        {
            error = "ACT! History-Typen konnten nicht gelesen werden: " + ex.Message;
            return false;
        }

        if (historyTypeList is not System.Collections.IEnumerable enumerable)
        {
            error = "ACT! History-Typen wurden vom SDK nicht als Liste geliefert.";
            return false;
        }

        var historyTypes = enumerable.Cast<object?>().ToArray();
        if (historyTypes.Length == 0)
        {
            error = "ACT! liefert keine History-Typen.";
            return false;
        }

        historyType = historyTypes.FirstOrDefault(item => TryGetIntProperty(item!, "HistoryTypeId", "ID", "Id") == requestedHistoryTypeId)
                      ?? historyTypes.FirstOrDefault(item => TryGetIntProperty(item!, "HistoryTypeId", "ID", "Id") == 1)
                      ?? historyTypes[0];
        metadata["requestedActHistoryTypeId"] = requestedHistoryTypeId.ToString();
        // The requested and the actually used ids are both recorded, so a fallback to another type
        // shows up in the metadata.
        metadata["actHistoryTypeId"] = (TryGetIntProperty(historyType!, "HistoryTypeId", "ID", "Id") ?? requestedHistoryTypeId).ToString();
        var historyTypeName = TryResolveHistoryTypeName(historyType!);
        if (!string.IsNullOrWhiteSpace(historyTypeName))
        {
            metadata["actHistoryTypeName"] = historyTypeName;
        }

        return true;
    }

    /// <summary>
    /// Converts raw history-type objects into options sorted by id. A missing id becomes 0 and a
    /// missing name gets a generic label. Only types whose id could be read and is 0 or 1 are
    /// flagged as call histories.
    /// </summary>
    private static bool TryReadHistoryTypeOptions(
        object historiesManager,
        Dictionary<string, string> metadata,
        out IReadOnlyCollection<ActHistoryTypeOption> historyTypes,
        out string error)
    {
        historyTypes = Array.Empty<ActHistoryTypeOption>();
        if (!TryReadHistoryTypeObjects(historiesManager, out var rawHistoryTypes, out error))
        {
            return false;
        }

        historyTypes = rawHistoryTypes
            .Select(item =>
            {
                var id = TryGetIntProperty(item!, "HistoryTypeId", "ID", "Id") ?? 0;
                var name = TryResolveHistoryTypeName(item!) ?? "ACT! History-Typ";
                var description = GetFirstNonEmptyProperty(item!, "Description", "Tooltip", "Info");
                // The id is read again rather than reusing the defaulted value. A type without any
                // readable id therefore gets Id 0 but is not flagged, because null does not match
                // "0 or 1".
                var isCallHistory = TryGetIntProperty(item!, "HistoryTypeId", "ID", "Id") is 0 or 1;
                return new ActHistoryTypeOption(id, name, description, isCallHistory);
            })
            .OrderBy(item => item.Id)
            .ToArray();
        metadata["historyTypeCount"] = historyTypes.Count.ToString();
        return true;
    }

    /// <summary>
    /// Calls the manager's parameterless GetHistoryTypes and returns its items. A missing method,
    /// an exception, a non-enumerable result or an empty list each fails with its own message.
    /// </summary>
    private static bool TryReadHistoryTypeObjects(
        object historiesManager,
        out object?[] historyTypes,
        out string error)
    {
        historyTypes = Array.Empty<object?>();
        error = string.Empty;

        var getMethod = historiesManager.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(candidate => string.Equals(candidate.Name, "GetHistoryTypes", StringComparison.OrdinalIgnoreCase)
                                         && candidate.GetParameters().Length == 0);
        if (getMethod is null)
        {
            error = "ACT! History-Typen konnten nicht geladen werden.";
            return false;
        }

        object? historyTypeList;
        try
        {
            historyTypeList = getMethod.Invoke(historiesManager, null);
        }
        catch (Exception ex)
        {
            error = "ACT! History-Typen konnten nicht gelesen werden: " + ex.Message;
            return false;
        }

        if (historyTypeList is not System.Collections.IEnumerable enumerable)
        {
            error = "ACT! History-Typen wurden vom SDK nicht als Liste geliefert.";
            return false;
        }

        historyTypes = enumerable.Cast<object?>().ToArray();
        if (historyTypes.Length == 0)
        {
            error = "ACT! liefert keine History-Typen.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// A type's display name is the first non-empty of Name, HistoryTypeName, DisplayName and
    /// Description.
    /// </summary>
    private static string? TryResolveHistoryTypeName(object historyType)
    {
        return GetFirstNonEmptyProperty(
            historyType,
            "Name",
            "HistoryTypeName",
            "DisplayName",
            "Description");
    }

    /// <summary>
    /// Convenience overload without metadata. Passing null means the list of available
    /// CreateHistory signatures is not recorded.
    /// </summary>
    private static bool TryInvokeCreateHistory(
    object historiesManager,
    object? contactList,
    object? groupList,
    object? companyList,
    object historyType,
    DateTime startDate,
    DateTime endDate,
    string regarding,
    string details,
    Guid? currentUserId,
    out object? history,
    out string error)
    {
        return TryInvokeCreateHistory(
            historiesManager,
            contactList,
            groupList,
            companyList,
            historyType,
            startDate,
            endDate,
            regarding,
            details,
            currentUserId,
            null,
            out history,
            out error);
    }

    /// <summary>
    /// Tries every public CreateHistory overload on the manager, the most parameters first, and
    /// stops at the first one whose arguments can be built and whose invocation does not throw.
    /// That counts as success even when the returned history is null.
    /// </summary>
    private static bool TryInvokeCreateHistory(
        object historiesManager,
        object? contactList,
        object? groupList,
        object? companyList,
        object historyType,
        DateTime startDate,
        DateTime endDate,
        string regarding,
        string details,
        Guid? currentUserId,
        Dictionary<string, string>? metadata,
        out object? history,
        out string error)
    {
        history = null;
        error = string.Empty;

        var methods = historiesManager.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(method => string.Equals(method.Name, "CreateHistory", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(method => method.GetParameters().Length)
            .ToArray();

        // Every CreateHistory signature is written to the metadata as "(Type name, ...)", joined
        // with " | ", so a failed match can be diagnosed from the result alone.
        if (metadata is not null)
        {
            var signatures = methods.Select(method =>
                "(" + string.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")")
                .ToArray();
            metadata["actHistorySdkSignatures"] = string.Join(" | ", signatures);
        }

        Exception? lastException = null;
        foreach (var method in methods)
        {
            if (!TryBuildCreateHistoryArguments(
                    method.GetParameters(),
                    contactList,
                    groupList,
                    companyList,
                    historyType,
                    startDate,
                    endDate,
                    regarding,
                    details,
                    currentUserId,
                    out var args))
            {
                continue;
            }

            try
            {
                history = method.Invoke(historiesManager, args);
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
            }
        }

        // The error tells two cases apart: no overload could be filled at all, or an overload was
        // called and threw. In the second case, the last exception's base message is reported.
        error = lastException is null
            ? "ACT! CreateHistory konnte mit keiner gefundenen SDK-Signatur aufgerufen werden."
            : "ACT! CreateHistory ist fehlgeschlagen: " + lastException.GetBaseException().Message;
        return false;
    }

    /// <summary>
    /// Fills a CreateHistory signature. Entity lists go by runtime type, checking contact, then
    /// group, then company. The history type goes by instance type or a type name containing
    /// "HistoryType". Bool gets false. The first DateTime gets the start and every later DateTime
    /// the end. Strings become details or the subject, depending on the parameter name.
    /// </summary>
    private static bool TryBuildCreateHistoryArguments(
        ParameterInfo[] parameters,
        object? contactList,
        object? groupList,
        object? companyList,
        object historyType,
        DateTime startDate,
        DateTime endDate,
        string regarding,
        string details,
        Guid? currentUserId,
        out object?[] args)
    {
        args = new object?[parameters.Length];
        var historyTypeUsed = false;
        var dateTimeUsed = false;
        var secondDateTimeUsed = false;
        // The context flag is set before the loop from whether any list exists. It does not record
        // whether a list was placed into a parameter.
        var contextUsed = contactList is not null || groupList is not null || companyList is not null;

        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            var parameterType = parameter.ParameterType;
            var parameterName = parameter.Name ?? string.Empty;

            if (contactList is not null && parameterType.IsInstanceOfType(contactList))
            {
                args[i] = contactList;
                continue;
            }

            if (groupList is not null && parameterType.IsInstanceOfType(groupList))
            {
                args[i] = groupList;
                continue;
            }

            if (companyList is not null && parameterType.IsInstanceOfType(companyList))
            {
                args[i] = companyList;
                continue;
            }

            if (parameterType.IsInstanceOfType(historyType) || parameterType.Name.Contains("HistoryType", StringComparison.OrdinalIgnoreCase))
            {
                args[i] = historyType;
                historyTypeUsed = true;
                continue;
            }

            if (parameterType == typeof(bool))
            {
                args[i] = false;
                continue;
            }

            if (parameterType == typeof(DateTime))
            {
                if (!dateTimeUsed)
                {
                    args[i] = startDate;
                    dateTimeUsed = true;
                }
                else
                {
                    args[i] = endDate;
                    secondDateTimeUsed = true;
                }

                continue;
            }

            if (parameterType == typeof(string))
            {
                // A string parameter whose name contains detail, description or note gets the
                // details text. Every other string parameter gets the subject.
                args[i] = parameterName.Contains("detail", StringComparison.OrdinalIgnoreCase)
                          || parameterName.Contains("description", StringComparison.OrdinalIgnoreCase)
                          || parameterName.Contains("note", StringComparison.OrdinalIgnoreCase)
                    ? details
                    : regarding;
                continue;
            }

            if (parameterType == typeof(Guid))
            {
                var lowerName = parameterName.ToLowerInvariant();
                // Guid parameters named after an activity, a clearing or an occurrence get
                // Guid.Empty. Any other Guid parameter gets the current user id, or Guid.Empty
                // when that is unknown.
                if (lowerName.Contains("activity") || lowerName.Contains("cleared") || lowerName.Contains("occur"))
                {
                    args[i] = Guid.Empty;
                    continue;
                }

                args[i] = currentUserId ?? Guid.Empty;
                continue;
            }

            if (Nullable.GetUnderlyingType(parameterType) == typeof(Guid))
            {
                var lowerName = parameterName.ToLowerInvariant();
                if (lowerName.Contains("activity") || lowerName.Contains("cleared") || lowerName.Contains("occur"))
                {
                    args[i] = Guid.Empty;
                }
                else
                {
                    args[i] = currentUserId is Guid guid ? guid : null;
                }

                continue;
            }

            // Attachment and opportunity parameters are always passed as null, so the history is
            // created without them.
            if (parameterType.Name.Contains("Attachment", StringComparison.OrdinalIgnoreCase)
                || parameterName.Contains("attachment", StringComparison.OrdinalIgnoreCase)
                || parameterName.Contains("opportun", StringComparison.OrdinalIgnoreCase)
                || parameterType.Name.Contains("Opportunity", StringComparison.OrdinalIgnoreCase))
            {
                args[i] = null;
                continue;
            }

            if (parameter.HasDefaultValue)
            {
                args[i] = parameter.DefaultValue;
                continue;
            }

            if (!parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) is not null)
            {
                args[i] = null;
                continue;
            }

            return false;
        }

        // A signature is accepted only when an entity list exists, a history type was placed and
        // both a start and an end DateTime were filled. A method with a single DateTime is never
        // used.
        return contextUsed && historyTypeUsed && dateTimeUsed && secondDateTimeUsed;
    }

    /// <summary>
    /// Reads CurrentUser from the root object, then from the session object, and returns the first
    /// non-empty GUID among its ID, Id, UserID and UserId properties.
    /// </summary>
    private static Guid? TryResolveCurrentUserId(object rootObject, object sessionObject)
    {
        foreach (var candidate in new[] { rootObject, sessionObject })
        {
            if (!TryGetPropertyValue(candidate, "CurrentUser", out var currentUser) || currentUser is null)
            {
                continue;
            }

            var id = TryGetGuidProperty(currentUser, "ID", "Id", "UserID", "UserId");
            if (id.HasValue)
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns every contact or company with a number that matches the call's digits, either equal
    /// or sharing a suffix of at least 7 digits. The list is ordered contacts first, then starred,
    /// then by name, and each entity appears once. There is no cap.
    /// </summary>
    private static IReadOnlyCollection<ActContactProjection> FindMatchingHistoryTargets(
        IReadOnlyCollection<ActContactProjection> contacts,
        IReadOnlyCollection<ActContactProjection> companies,
        string phoneNumber)
    {
        var normalizedPhoneNumber = NormalizePhoneNumber(phoneNumber);
        if (string.IsNullOrWhiteSpace(normalizedPhoneNumber))
        {
            return [];
        }

        return contacts
            .Concat(companies)
            .Where(contact => contact.Numbers.Any(number => PhoneNumbersLikelyMatch(normalizedPhoneNumber, NormalizePhoneNumber(number))))
            .OrderBy(contact => GetLookupEntityPriority(contact.EntityKind))
            .ThenByDescending(contact => contact.Contact.Starred)
            .ThenBy(contact => contact.Contact.Name, StringComparer.OrdinalIgnoreCase)
            .GroupBy(contact =>
                contact.EntityId.HasValue
                    ? contact.EntityKind + ":" + contact.EntityId.Value.ToString("D")
                    : contact.EntityKind + ":" + (contact.Contact.ExternalId ?? contact.Contact.Name + "|" + contact.Contact.Number),
                StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Ranks contacts and companies by their best phone score against the incoming number and keeps
    /// the top three distinct entities. For example, "+49 30 1234567" becomes 49301234567, and a
    /// stored "30 1234567" (301234567) is a suffix of it, so it scores 2.
    /// </summary>
    private static IReadOnlyCollection<ActDirectoryListItem> FindBestPhoneLookupMatches(
        string phoneNumber,
        IReadOnlyCollection<ActContactProjection> contacts,
        IReadOnlyCollection<ActContactProjection> companies)
    {
        var normalizedPhoneNumber = NormalizePhoneNumber(phoneNumber);
        if (string.IsNullOrWhiteSpace(normalizedPhoneNumber))
        {
            return Array.Empty<ActDirectoryListItem>();
        }

        // Each projection's score is its best score over all its numbers. A projection with no
        // numbers scores 0 and is dropped by the filter below.
        return contacts
            .Concat(companies)
            .Select(projection => new
            {
                Projection = projection,
                Score = projection.Numbers
                    .Select(number => GetPhoneMatchScore(normalizedPhoneNumber, NormalizePhoneNumber(number)))
                    .DefaultIfEmpty(0)
                    .Max()
            })
            .Where(candidate => candidate.Score > 0)
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => GetLookupEntityPriority(candidate.Projection.EntityKind))
            .ThenByDescending(candidate => candidate.Projection.Contact.Starred)
            .ThenBy(candidate => candidate.Projection.Contact.Name, StringComparer.OrdinalIgnoreCase)
            .Select(candidate => MapDirectoryListItem(candidate.Projection))
            .GroupBy(item => !string.IsNullOrWhiteSpace(item.ExternalId)
                ? $"{item.EntityType}|{item.ExternalId}"
                : $"{item.EntityType}|{item.Name}|{item.PrimaryNumber}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(3)
            .ToArray();
    }

    /// <summary>
    /// Keeps only digit characters, so "+49 (30) 123" becomes "4930123". Blank input gives an empty
    /// string, which matches nothing.
    /// </summary>
    private static string NormalizePhoneNumber(string phoneNumber)
    {
        return string.IsNullOrWhiteSpace(phoneNumber)
            ? string.Empty
            : new string(phoneNumber.Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Scores 3 for equal digit strings, and 2 when one ends with the other and the shorter has at
    /// least 7 digits. For example, 1234567 against 491234567 scores 2, and 123456 against 49123456
    /// scores 0.
    /// </summary>
    private static int GetPhoneMatchScore(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return 0;
        }

        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return 3;
        }

        var overlap = Math.Min(left.Length, right.Length);
        if (overlap < 7)
        {
            return 0;
        }

        return left.EndsWith(right, StringComparison.Ordinal) || right.EndsWith(left, StringComparison.Ordinal)
            ? 2
            : 0;
    }

    /// <summary>
    /// True in exactly the cases where GetPhoneMatchScore returns a non-zero score.
    /// </summary>
    private static bool PhoneNumbersLikelyMatch(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        var overlap = Math.Min(left.Length, right.Length);
        if (overlap < 7)
        {
            return false;
        }

        return left.EndsWith(right, StringComparison.Ordinal) || right.EndsWith(left, StringComparison.Ordinal);
    }

    /// <summary>
    /// Contacts sort ahead of companies, and any other kind comes last. The comparison is exact, so
    /// kind values must be lower-case as DetermineEntityKind produces them.
    /// </summary>
    private static int GetLookupEntityPriority(string entityKind) => entityKind switch
    {
        "contact" => 0,
        "company" => 1,
        _ => 2
    };

    /// <summary>
    /// Runs the bridge script in a separate PowerShell process. The request, completed with the
    /// connection values, is written as JSON to stdin, and the JSON response is read from stdout.
    /// Any problem is thrown rather than returned, which is what makes the callers switch to the
    /// in-process route.
    /// </summary>
    private async Task<ActPowerShellResponse> InvokePowerShellBridgeAsync(
        ActPowerShellRequest request,
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        // The connection metadata written here goes into a throwaway dictionary and is never
        // returned. Only the resolved options are used.
        if (!TryResolveConnectionOptions(settings, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), out var connectionOptions, out var connectionError))
        {
            throw new InvalidOperationException(connectionError);
        }

        var assemblyPath = settings.ActSdkAssemblyPath!;

        if (!ActFrameworkAssemblyLocator.TryResolveAssemblyPath(assemblyPath, out assemblyPath, out var resolveError))
        {
            throw new InvalidOperationException(resolveError);
        }

        // The script has to ship next to the application in a Scripts folder. Without it, every
        // bridge call throws FileNotFoundException and the callers fall back where they can.
        var scriptPath = Path.Combine(AppContext.BaseDirectory, "Scripts", "ActFrameworkBridge.ps1");
        if (!File.Exists(scriptPath))
        {
            throw new FileNotFoundException("ACT! PowerShell-Bridge-Skript wurde nicht gefunden.", scriptPath);
        }

        // Credentials and connection values go inside the stdin JSON rather than on the command
        // line, so they do not appear in the process arguments.
        var effectiveRequest = request with
        {
            AssemblyPath = assemblyPath,
            PadFilePath = connectionOptions!.PadFilePath,
            Username = connectionOptions.Username,
            Password = connectionOptions.Password,
            DatabaseType = connectionOptions.Type,
            DatabaseHost = connectionOptions.Host,
            DatabaseName = connectionOptions.DatabaseName
        };

        // -NoProfile skips user profile scripts, and -ExecutionPolicy Bypass lets the script run
        // under a restrictive execution policy. All three streams are redirected with UTF-8 so
        // umlauts survive in both directions.
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = System.Text.Encoding.UTF8,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        var requestJson = JsonSerializer.Serialize(effectiveRequest, SerializerOptions);
        await process.StandardInput.WriteAsync(requestJson);
        // Closing stdin marks the end of input, so a script that reads all of stdin can finish
        // reading and start working.
        process.StandardInput.Close();

        // Both stream reads start before the wait, so a full stdout or stderr pipe buffer cannot
        // block the script while this side waits for it to exit.
        var standardOutputTask = process.StandardOutput.ReadToEndAsync();
        var standardErrorTask = process.StandardError.ReadToEndAsync();
        // Cancellation throws OperationCanceledException here, and the callers' catch blocks turn
        // it into the fallback or a failure like any other exception.
        await process.WaitForExitAsync(cancellationToken);

        var standardOutput = await standardOutputTask;
        var standardError = await standardErrorTask;

        // Empty stdout means the script produced no answer. Stderr, when present, becomes the
        // exception message.
        if (string.IsNullOrWhiteSpace(standardOutput))
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(standardError)
                ? "ACT! PowerShell-Bridge hat keine Antwort geliefert."
                : standardError.Trim());
        }

        // The web serializer defaults use camelCase names and case-insensitive matching, so the
        // script's JSON must use those property names.
        var response = JsonSerializer.Deserialize<ActPowerShellResponse>(standardOutput, SerializerOptions)
                       ?? throw new InvalidOperationException("ACT! PowerShell-Bridge lieferte keine lesbare JSON-Antwort.");

        // Stderr text that comes with a valid response is not an error. It is added to the
        // metadata as "powershellStderr".
        if (!string.IsNullOrWhiteSpace(standardError))
        {
            response.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            response.Metadata["powershellStderr"] = standardError.Trim();
        }

        return response;
    }

    /// <summary>
    /// Reads a flag property. A bool is used as it is, an int or long counts as true above 0, and a
    /// string counts if it parses as a boolean. A missing property or any other type gives false.
    /// </summary>
    private static bool GetBooleanProperty(object source, string propertyName)
    {
        var property = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property is null || !property.CanRead)
        {
            return false;
        }

        var value = property.GetValue(source);
        return value switch
        {
            bool boolValue => boolValue,
            int intValue => intValue > 0,
            long longValue => longValue > 0,
            string stringValue when bool.TryParse(stringValue, out var parsed) => parsed,
            _ => false
        };
    }

    /// <summary>
    /// Unlike GetStringProperty, this catches getter exceptions and reports them as "no value",
    /// which the GUID, int and manager lookups rely on.
    /// </summary>
    private static bool TryGetPropertyValue(object source, string propertyName, out object? value)
    {
        var property = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property is null || !property.CanRead)
        {
            value = null;
            return false;
        }

        try
        {
            value = property.GetValue(source);
            return true;
        }
        catch
        {
            value = null;
            return false;
        }
    }

    /// <summary>
    /// Returns the trimmed ToString of a property value, or null when the property is missing,
    /// unreadable or blank. A getter that throws is not caught here.
    /// </summary>
    private static string? GetStringProperty(object source, string propertyName)
    {
        var property = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property is null || !property.CanRead)
        {
            return null;
        }

        var value = property.GetValue(source)?.ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns the first property in the given order with a non-blank string value, so the order of
    /// each name list decides which field wins.
    /// </summary>
    private static string? GetFirstNonEmptyProperty(object source, params IEnumerable<string> propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            var value = GetStringProperty(source, propertyName);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Classifies a record by its runtime type name. Names containing "Companies" or ending in
    /// "Company" count as company, then the same rules for "Groups" and "Group" give group, and
    /// everything else counts as contact.
    /// </summary>
    private static string DetermineEntityKind(object source)
    {
        var typeName = source.GetType().FullName ?? source.GetType().Name;
        if (typeName.Contains("Companies", StringComparison.OrdinalIgnoreCase)
            || typeName.EndsWith(".Company", StringComparison.OrdinalIgnoreCase)
            || typeName.EndsWith("Company", StringComparison.OrdinalIgnoreCase))
        {
            return "company";
        }

        if (typeName.Contains("Groups", StringComparison.OrdinalIgnoreCase)
            || typeName.EndsWith(".Group", StringComparison.OrdinalIgnoreCase)
            || typeName.EndsWith("Group", StringComparison.OrdinalIgnoreCase))
        {
            return "group";
        }

        return "contact";
    }

    /// <summary>
    /// Each kind tries its generic ID names first, then kind-specific and record-level names, and
    /// returns the first non-empty GUID found.
    /// </summary>
    private static Guid? TryResolveEntityId(object source, string entityKind)
    {
        return entityKind switch
        {
            "company" => TryGetGuidProperty(source, "ID", "Id", "CompanyID", "CompanyId", "RecordID", "RecordId", "Guid"),
            "group" => TryGetGuidProperty(source, "ID", "Id", "GroupID", "GroupId", "RecordID", "RecordId", "Guid"),
            _ => TryGetGuidProperty(source, "ID", "Id", "ContactID", "ContactId", "RecordID", "RecordId", "Guid")
        };
    }

    /// <summary>
    /// Only contacts carry a linked company. Companies and groups always get null here.
    /// </summary>
    private static Guid? TryResolveLinkedCompanyId(object source, string entityKind)
    {
        if (!string.Equals(entityKind, "contact", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return TryGetGuidProperty(source, "CompanyID", "CompanyId", "LinkedCompanyID", "LinkedCompanyId");
    }

    /// <summary>
    /// Returns the first property in the given order whose value converts to a non-empty GUID.
    /// Missing, throwing and unparsable properties are skipped.
    /// </summary>
    private static Guid? TryGetGuidProperty(object source, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (!TryGetPropertyValue(source, propertyName, out var value) || value is null)
            {
                continue;
            }

            var guid = TryParseGuid(value);
            if (guid.HasValue)
            {
                return guid.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts a Guid value, a GUID string, or a 37-character string with one leading letter before
    /// a GUID. Guid.Empty is always treated as "no id".
    /// </summary>
    private static Guid? TryParseGuid(object value)
    {
        if (value is Guid guid)
        {
            return guid == Guid.Empty ? null : guid;
        }

        var text = value.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var normalized = text.Trim();
        if (Guid.TryParse(normalized, out guid) && guid != Guid.Empty)
        {
            return guid;
        }

        // A 37-character value starting with a letter is retried without that first character,
        // which covers a GUID with a one-letter prefix.
        if (normalized.Length == 37 && char.IsLetter(normalized[0]))
        {
            var unprefixed = normalized[1..];
            if (Guid.TryParse(unprefixed, out guid) && guid != Guid.Empty)
            {
                return guid;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first property that holds an int, a short, a long within int range, or a numeric
    /// string. A value of any other type, such as a byte or an enum, is skipped in favor of the
    /// next name.
    /// </summary>
    private static int? TryGetIntProperty(object source, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (!TryGetPropertyValue(source, propertyName, out var value) || value is null)
            {
                continue;
            }

            switch (value)
            {
                case int intValue:
                    return intValue;
                case short shortValue:
                    return shortValue;
                case long longValue when longValue is >= int.MinValue and <= int.MaxValue:
                    return (int)longValue;
                case string text when int.TryParse(text, out var parsed):
                    return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// A blank value is never written, so missing pad data cannot overwrite a property the SDK
    /// already set. Only writable string properties are set, and setter exceptions are swallowed.
    /// </summary>
    private static void TrySetPropertyValue(object target, string propertyName, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property is null || !property.CanWrite || property.PropertyType != typeof(string))
        {
            return;
        }

        try
        {
            property.SetValue(target, value);
        }
        catch
        {
            // Keep trying alternative setters without failing the whole login flow.
        }
    }

    /// <summary>
    /// Writes each connection value under every alias the SDK might use, such as Database,
    /// DatabaseName, Company and CompanyName. Properties that are missing or not writable strings
    /// are silently skipped.
    /// </summary>
    private static void ApplyConnectionProperties(object target, ActSdkConnectionOptions connectionOptions)
    {
        foreach (var propertyName in new[] { "Database", "DatabaseName", "Company", "CompanyName" })
        {
            TrySetPropertyValue(target, propertyName, connectionOptions.DatabaseName);
        }

        foreach (var propertyName in new[] { "Host", "Server", "DatabaseServer", "Machine", "MachineName" })
        {
            TrySetPropertyValue(target, propertyName, connectionOptions.Host);
        }

        foreach (var propertyName in new[] { "Location", "DatabaseLocation", "Path", "DatabasePath", "Folder", "Directory" })
        {
            TrySetPropertyValue(target, propertyName, connectionOptions.Location);
        }

        foreach (var propertyName in new[] { "Type", "DatabaseType", "Provider", "Engine" })
        {
            TrySetPropertyValue(target, propertyName, connectionOptions.Type);
        }

        foreach (var propertyName in new[] { "PadFilePath", "PadPath", "PadFileName", "DatabasePad", "DatabasePadFile" })
        {
            TrySetPropertyValue(target, propertyName, connectionOptions.PadFilePath);
        }
    }

    /// <summary>
    /// Shared, thread-safe serializer options for both writing the bridge request and reading the
    /// response.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Fully qualified root type names that are tried after a configured preferred type and before
    /// the name-pattern scan of exported types.
    /// </summary>
    private static readonly string[] KnownRootTypeNames =
    [
        "Act.Framework.ActFramework",
        "Act.Framework.Framework",
        "Act.Framework.Application",
        "Act.Framework.ActApplication",
        "Act.Framework.SessionManager"
    ];
    /// <summary>
    /// Method names are matched ignoring case, so "LogOn" and "Logon" select the same methods. The
    /// list order does not matter, because overloads are sorted by parameter count.
    /// </summary>
    private static readonly string[] LoginMethodNames =
    [
        "LogOn",
        "Logon",
        "Login",
        "Connect",
        "Open",
        "OpenDatabase",
        "Initialize"
    ];
    /// <summary>
    /// Tried in order when a login returns no session object. The first non-null value wins.
    /// </summary>
    private static readonly string[] SessionPropertyNames =
    [
        "Session",
        "CurrentSession",
        "ActiveSession",
        "Context"
    ];
    /// <summary>
    /// Property names are tried in this order on each node during the graph walk. The first one
    /// that yields a contact stops the search, so earlier names take priority.
    /// </summary>
    private static readonly string[] ContactMemberNames =
    [
        "Contacts",
        "ContactList",
        "People",
        "Items",
        "Records",
        "Customers"
    ];
    /// <summary>
    /// Tried after the property names, in this order. Overloads are filled by
    /// TryBuildContactMethodArguments.
    /// </summary>
    private static readonly string[] ContactMethodNames =
    [
        "GetContacts",
        "GetEntities",
        "FindContacts",
        "SearchContacts",
        "QueryContacts",
        "ListContacts",
        "GetContactList"
    ];
    /// <summary>
    /// Generic names such as Items and Records are shared with the contact list. The entity-kind
    /// predicate keeps only projections classified as company.
    /// </summary>
    private static readonly string[] CompanyMemberNames =
    [
        "Companies",
        "CompanyList",
        "Items",
        "Records",
        "Entities"
    ];
    private static readonly string[] CompanyMethodNames =
    [
        "GetCompanies",
        "GetEntities",
        "FindCompanies",
        "SearchCompanies",
        "QueryCompanies",
        "ListCompanies",
        "GetCompanyList"
    ];
    /// <summary>
    /// These lookup lists are matched through reflection ignoring case, and their order decides
    /// which property wins when several are present.
    /// </summary>
    private static readonly string[] NamePropertyNames = ["FullName", "Name", "DisplayName", "ContactName"];
    private static readonly string[] FirstNamePropertyNames = ["FirstName", "GivenName", "Forename"];
    private static readonly string[] LastNamePropertyNames = ["LastName", "Surname", "FamilyName"];
    private static readonly string[] CompanyPropertyNames = ["Company", "CompanyName", "Organization", "AccountName"];
    private static readonly string[] EmailPropertyNames = ["Email", "EmailAddress", "Mail"];
    /// <summary>
    /// "Id" comes first, so a GUID Id property becomes the external id through its ToString before
    /// the other names are checked.
    /// </summary>
    private static readonly string[] ExternalIdPropertyNames = ["Id", "ContactId", "RecordId", "Guid", "ExternalId", "Uid"];
    private static readonly string[] RecordUrlPropertyNames = ["RecordUrl", "Url", "ProfileUrl", "Link"];
    /// <summary>
    /// The order decides the primary number. A record with both Phone and MobilePhone gets Phone as
    /// its Number.
    /// </summary>
    private static readonly string[] NumberPropertyNames =
    [
        "Phone",
        "PhoneNumber",
        "BusinessPhone",
        "WorkPhone",
        "OfficePhone",
        "Mobile",
        "MobilePhone",
        "CellPhone",
        "HomePhone",
        "Number"
    ];

    /// <summary>
    /// A mapped record with the information the matching code needs: the directory entry, its
    /// lower-case kind, optional GUID ids, every phone number found and the company name.
    /// </summary>
    private sealed record ActContactProjection(
        ContactDirectoryEntryResponse Contact,
        string EntityKind,
        Guid? EntityId,
        Guid? LinkedCompanyId,
        IReadOnlyCollection<string> Numbers,
        string? CompanyName);

    /// <summary>
    /// Owns the root and session objects for one in-process operation. Dispose releases the session
    /// first, then the root, and skips the root when the session is the same object, so it is not
    /// disposed twice.
    /// </summary>
    private sealed class ActSdkSessionContext : IDisposable
    {
        public ActSdkSessionContext(object rootObject, object sessionObject)
        {
            RootObject = rootObject;
            SessionObject = sessionObject;
        }

        public object RootObject { get; }
        public object SessionObject { get; }

        public void Dispose()
        {
            if (SessionObject is IDisposable disposableSession)
            {
                disposableSession.Dispose();
            }

            if (!ReferenceEquals(SessionObject, RootObject) && RootObject is IDisposable disposableRoot)
            {
                disposableRoot.Dispose();
            }
        }
    }

    /// <summary>
    /// Request sent to the bridge script as camelCase JSON. It is a record so that
    /// InvokePowerShellBridgeAsync can add connection values with a "with" expression, without
    /// changing the caller's request.
    /// </summary>
    private sealed record ActPowerShellRequest
    {
        public string Action { get; init; } = string.Empty;
        public string AssemblyPath { get; init; } = string.Empty;
        public string PadFilePath { get; init; } = string.Empty;
        public string Username { get; init; } = string.Empty;
        public string Password { get; init; } = string.Empty;
        public string DatabaseType { get; init; } = string.Empty;
        public string DatabaseHost { get; init; } = string.Empty;
        public string DatabaseName { get; init; } = string.Empty;
        /// <summary>
        /// The payload fields are set only for the actions that use them. The others stay null in
        /// the JSON.
        /// </summary>
        public string? Query { get; init; }
        public int? Take { get; init; }
        public int? HistoryTypeId { get; init; }
        public ActCallHistoryRequest? HistoryRequest { get; init; }
        public ActLocalContactCreateRequest? ContactRequest { get; init; }
        public ActActivityCreateRequest? ActivityRequest { get; init; }
    }

    /// <summary>
    /// Bridge response. Only the array that matches the requested action is expected to be filled,
    /// and callers replace a missing array with an empty one. Metadata has a setter so that stderr
    /// output can be attached after deserialization.
    /// </summary>
    private sealed class ActPowerShellResponse
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public Dictionary<string, string>? Metadata { get; set; }
        public ContactDirectoryEntryResponse[]? Contacts { get; init; }
        public ActDirectoryListItem[]? Items { get; init; }
        public ActHistoryTypeOption[]? HistoryTypes { get; init; }
        public ActSdkUserItem[]? Users { get; init; }
        public ActGroupOption[]? Groups { get; init; }
        public string? HistoryId { get; init; }
    }
}
