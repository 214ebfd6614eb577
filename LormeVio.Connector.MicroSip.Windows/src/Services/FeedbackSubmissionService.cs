/*
 * Stores feedback as JSON lines on disk, posts it to the portal and later resends entries the
 * portal has not accepted. SubmitAsync appends the request to feedback-log.jsonl, tries delivery
 * once, then appends a delivered or pending line to feedback-status.jsonl under the same generated
 * reference id. RetryPendingAsync rebuilds each reference's latest status from the status file,
 * looks up the matching log entries and resends only the pending ones. The two files are linked
 * only by referenceId, and the log entries must deserialize back into FeedbackSubmissionRequest
 * for a resend to work.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Feedback/Bug-Meldung Connector→Portal. Der Connector protokolliert die
/// Meldung immer lokal (Audit) und versucht die Portal-Übermittlung (POST auf das
/// Portal-API-Kontrakt-Ziel). Ist das Portal nicht erreichbar, bestätigt der Connector
/// mit einer Referenz-ID; der lokale Log bleibt die Quelle.
/// </summary>
public sealed class FeedbackSubmissionService : IFeedbackSubmissionService
{
    /// <summary>Fester Pfad für die Feedback-Übermittlung auf dem PortalBaseUrl-Host.</summary>
    private const string PortalFeedbackPath = "/integrations/v1/feedback";
    /// <summary>
    /// Set on every client used for delivery, so each portal request is abandoned after 15 seconds
    /// and counted as not delivered.
    /// </summary>
    private static readonly TimeSpan PortalTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The web defaults match property names without regard to case, so the camelCase names in the
    /// audit log bind to the request's properties on retry.
    /// </summary>
    private static readonly JsonSerializerOptions RetrySerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly IConnectorSettingsStore _settingsStore;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<FeedbackSubmissionService> _logger;
    /// <summary>
    /// Root folder under which the "feedback" subfolder holding both JSON-lines files is created.
    /// </summary>
    private readonly string _sharedDataRoot;

    public FeedbackSubmissionService(
        IConnectorSettingsStore settingsStore,
        IHttpClientFactory httpClientFactory,
        ILogger<FeedbackSubmissionService> logger)
        : this(settingsStore, httpClientFactory, logger, sharedDataRoot: null)
    {
    }

    /// <summary>
    /// Allows a different storage root to be supplied; passing null falls back to the shared data
    /// root that ConnectorStoragePaths resolves.
    /// </summary>
    internal FeedbackSubmissionService(
        IConnectorSettingsStore settingsStore,
        IHttpClientFactory httpClientFactory,
        ILogger<FeedbackSubmissionService> logger,
        string? sharedDataRoot)
    {
        _settingsStore = settingsStore;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _sharedDataRoot = sharedDataRoot ?? ConnectorStoragePaths.ResolveSharedDataRoot(null, null);
    }

    public async Task<FeedbackSubmissionResponse> SubmitAsync(FeedbackSubmissionRequest request, CancellationToken cancellationToken)
    {
        // Rejected only when both fields are blank; either one alone is enough. Nothing is written
        // to disk for a rejected request.
        if (string.IsNullOrWhiteSpace(request.Subject) && string.IsNullOrWhiteSpace(request.Message))
        {
            return new FeedbackSubmissionResponse
            {
                Success = false,
                Message = "Bitte Betreff oder Nachricht ausfüllen."
            };
        }

        // A UTC timestamp to the second plus a GUID in "N" form (32 hex digits without dashes), so
        // two submissions within the same second still get distinct ids.
        var refId = $"fb-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}";
        var settings = await _settingsStore.GetAsync(cancellationToken);
        var feedbackDir = Path.Combine(_sharedDataRoot, "feedback");

        // 1) Immer lokal auditieren (Quelle der Wahrheit) — unabhängig vom Portal-Kontrakt.
        await AppendLocalAuditAsync(feedbackDir, refId, request, settings, cancellationToken);

        // 2) Portal-Übermittlung versuchen, falls erreichbar (fail-safe: Fehler blockieren nicht).
        var (portalDelivered, portalStatusCode, portalMessage) = await TryDeliverToPortalAsync(refId, request, settings, cancellationToken);
        // The status line is written even when delivery fails; the "pending" value it then records
        // is what RetryPendingAsync later selects.
        await AppendStatusAsync(feedbackDir, refId, portalDelivered, portalStatusCode, cancellationToken);

        // Success stays true even if the audit write or the portal call failed, because those
        // steps catch and log their own errors.
        return new FeedbackSubmissionResponse
        {
            Success = true,
            Message = portalDelivered
                ? "Feedback erfolgreich an GALSAZA übermittelt."
                : "Feedback lokal gespeichert. Wird automatisch ans Portal nachgereicht.",
            ReferenceId = refId,
            PortalDelivered = portalDelivered,
            PortalStatusCode = portalStatusCode,
            PortalMessage = portalMessage
        };
    }

    /// <summary>
    /// Sends buffered feedback again: every reference whose last status line is "pending" is read
    /// back from the audit log and posted; each attempt appends a status line. Stops at the first
    /// failed attempt, so an unreachable portal costs one request per run.
    /// </summary>
    public async Task<int> RetryPendingAsync(CancellationToken cancellationToken)
    {
        // These paths must match the ones written by AppendLocalAuditAsync and AppendStatusAsync.
        var feedbackDir = Path.Combine(_sharedDataRoot, "feedback");
        var logPath = Path.Combine(feedbackDir, "feedback-log.jsonl");
        var statusPath = Path.Combine(feedbackDir, "feedback-status.jsonl");
        if (!File.Exists(logPath) || !File.Exists(statusPath))
        {
            return 0;
        }

        // Later lines overwrite earlier ones, so each reference maps to its most recent status.
        // For example, a "pending" line followed by a "delivered" line leaves "delivered", and
        // that entry is skipped. Unreadable lines and lines without a string referenceId are
        // ignored.
        var lastStatus = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var line in await File.ReadAllLinesAsync(statusPath, cancellationToken))
        {
            if (TryReadLine(line) is { } status && ReadString(status, "referenceId") is { } statusRefId)
            {
                lastStatus[statusRefId] = ReadString(status, "status");
            }
        }

        var settings = await _settingsStore.GetAsync(cancellationToken);
        var delivered = 0;
        foreach (var line in await File.ReadAllLinesAsync(logPath, cancellationToken))
        {
            // Log entries that have no status line at all are not retried; only an explicit latest
            // "pending" qualifies.
            if (TryReadLine(line) is not { } entry || ReadString(entry, "referenceId") is not { } refId
                || !lastStatus.TryGetValue(refId, out var status) || status != "pending")
            {
                continue;
            }

            // The stored JSON object is turned back into a request, but delivery uses the current
            // settings, not the tenant and client recorded when the entry was written.
            var request = entry.Deserialize<FeedbackSubmissionRequest>(RetrySerializerOptions)!;
            var (portalDelivered, portalStatusCode, _) = await TryDeliverToPortalAsync(refId, request, settings, cancellationToken);
            await AppendStatusAsync(feedbackDir, refId, portalDelivered, portalStatusCode, cancellationToken);
            // Updating the map means that if the same reference appears twice in the log, it is
            // sent at most once per run.
            lastStatus[refId] = portalDelivered ? "delivered" : "pending";
            if (!portalDelivered)
            {
                break;
            }

            // Only successful sends are counted, so the return value is the number of entries
            // delivered in this run.
            delivered++;
        }

        return delivered;

        // Blank or malformed lines yield null. Clone gives an element that does not depend on the
        // parsed document, so it stays usable after this helper returns.
        static JsonElement? TryReadLine(string line)
        {
            try
            {
                return string.IsNullOrWhiteSpace(line) ? null : JsonDocument.Parse(line).RootElement.Clone();
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Gives null for a missing or non-string property, so status lines with an unusual shape
        // are skipped rather than throwing.
        static string? ReadString(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// A failure to write the log is only logged, so SubmitAsync still goes on to try the portal.
    /// </summary>
    private async Task AppendLocalAuditAsync(
        string feedbackDir,
        string refId,
        FeedbackSubmissionRequest request,
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(feedbackDir);
            // Serialized with default options, so property names are written exactly as declared
            // here in camelCase, which are the names RetryPendingAsync reads back.
            var logEntry = new
            {
                referenceId = refId,
                recordedAt = DateTimeOffset.UtcNow,
                rating = request.Rating,
                category = request.Category,
                subject = request.Subject,
                message = request.Message,
                contactEmail = request.ContactEmail,
                allowFollowUp = request.AllowFollowUp,
                tenantIdentifier = settings.TenantIdentifier,
                clientId = settings.ClientId
            };
            var line = JsonSerializer.Serialize(logEntry);
            // One JSON object per line; appending keeps all earlier entries, so the file grows
            // with every submission.
            await File.AppendAllTextAsync(Path.Combine(feedbackDir, "feedback-log.jsonl"), line + Environment.NewLine, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Feedback konnte lokal nicht abgelegt werden.");
        }
    }

    /// <summary>
    /// POST auf das Portal-API-Kontrakt-Ziel /integrations/v1/feedback.
    /// 2xx = Übermittelt; jede andere Antwort (4xx/5xx/Ausnahme) bedeutet "noch nicht übermittelt" —
    /// der lokale Audit-Eintrag bleibt die Quelle.
    /// </summary>
    private async Task<(bool delivered, int? statusCode, string message)> TryDeliverToPortalAsync(
        string refId,
        FeedbackSubmissionRequest request,
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        try
        {
            // A trailing slash on the base URL is trimmed so that the fixed path joins with a
            // single slash.
            var portalUrl = $"{settings.PortalBaseUrl.TrimEnd('/')}{PortalFeedbackPath}";
            // A new client is created and disposed for each attempt, which is why the timeout is
            // set on every call.
            using var client = _httpClientFactory.CreateClient("portal-feedback");
            client.Timeout = PortalTimeout;
            // Carries the same request fields as the audit entry plus the assembly version, which
            // is null when no version is available.
            var payload = new
            {
                referenceId = refId,
                rating = request.Rating,
                category = request.Category,
                subject = request.Subject,
                message = request.Message,
                contactEmail = request.ContactEmail,
                allowFollowUp = request.AllowFollowUp,
                tenantIdentifier = settings.TenantIdentifier,
                clientId = settings.ClientId,
                connectorVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            };
            using var portalRequest = new HttpRequestMessage(HttpMethod.Post, portalUrl)
            {
                Content = JsonContent.Create(payload)
            };
            // The tenant header is sent only together with the key; the key header name falls back
            // to X-Connector-ApiKey.
            if (!string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                var headerName = string.IsNullOrWhiteSpace(settings.ApiKeyHeaderName) ? "X-Connector-ApiKey" : settings.ApiKeyHeaderName;
                portalRequest.Headers.TryAddWithoutValidation(headerName, settings.ApiKey);
                portalRequest.Headers.TryAddWithoutValidation("X-Tenant-Id", settings.TenantIdentifier);
            }

            using var response = await client.SendAsync(portalRequest, cancellationToken);
            // Any non-2xx status counts as not delivered, so the caller records the entry as
            // pending.
            var status = (int)response.StatusCode;
            var delivered = response.IsSuccessStatusCode;
            var message = delivered
                ? $"Portal hat das Feedback angenommen (HTTP {status})."
                : $"Portal antwortete mit HTTP {status} — Eintrag bleibt lokal gepuffert und wird bei Erreichbarkeit nachgereicht.";
            _logger.LogInformation("Feedback ans Portal {Url}: HTTP {Status} (refId={RefId})", portalUrl, status, refId);
            return (delivered, status, message);
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout, cancellation or a malformed base URL, ends here
            // as not delivered with a null status code.
            _logger.LogInformation(ex, "Feedback ans Portal konnte nicht uebermittelt werden — lokal gespeichert (refId={RefId}).", refId);
            return (false, null, $"Portal nicht erreichbar — Eintrag bleibt lokal gepuffert ({ex.Message}).");
        }
    }

    /// <summary>
    /// Writes one status line per attempt; each later line for the same reference overrides the
    /// earlier ones when RetryPendingAsync reads the file.
    /// </summary>
    private static async Task AppendStatusAsync(string feedbackDir, string refId, bool delivered, int? statusCode, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(feedbackDir);
            var status = new
            {
                referenceId = refId,
                status = delivered ? "delivered" : "pending",
                portalStatusCode = statusCode,
                recordedAt = DateTimeOffset.UtcNow
            };
            var line = JsonSerializer.Serialize(status);
            await File.AppendAllTextAsync(Path.Combine(feedbackDir, "feedback-status.jsonl"), line + Environment.NewLine, cancellationToken);
        }
        catch
        {
            // Status ist nur informativ — darf den Feedback-Erfolg nicht blockieren.
        }
    }
}
