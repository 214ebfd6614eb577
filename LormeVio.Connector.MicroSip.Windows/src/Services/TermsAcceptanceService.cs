/*
 * Mirrors a locally recorded terms acceptance to the portal in two steps. SubmitAcceptanceAsync
 * reads the connector settings, refuses when the acceptance flag is not set, and creates a Note
 * activity through the portal event publisher; that activity result is what the caller receives.
 * It then makes a best-effort POST to a tenant terms endpoint, and every outcome of that POST
 * (success, 404, other status or exception) is only logged and never changes the returned result.
 * The acceptance timestamp is derived once and passed to both steps, so the activity and the POST
 * body carry the same time.
 */
using System.Net.Http.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Activities;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Spiegelt die lokal gespeicherte Annahme der Nutzungsbedingungen ins Portal.
/// Strategie:
/// 1. Portal-Activity via CreateActivityAsync (Type="Note", Subject enthaelt Marker).
/// 2. Best-Effort: Wenn der Portal-Endpoint /integrations/v1/lormevio/tenant/terms/accept existiert, wird er zusaetzlich
///    angesprochen. Bei 404 ist die lokale Persistenz + Activity-Notiz der Audit-Anker.
/// </summary>
public sealed class TermsAcceptanceService : ITermsAcceptanceService
{
    /// <summary>
    /// Set on each client created in TryPersistCentralAcceptanceAsync, so the best-effort POST
    /// gives up after 15 seconds instead of the HttpClient default of 100 seconds, which bounds how
    /// long the submission waits.
    /// </summary>
    private static readonly TimeSpan PortalTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Used only when the settings' PortalBaseUrl is null, empty or whitespace.
    /// </summary>
    private const string DefaultPortalBaseUrl = "https://portal.example";
    private const string TenantTermsAcceptPath = "/integrations/v1/lormevio/tenant/terms/accept";

    /// <summary>Was genau der Tenant mit der Annahme zustimmt — wird an den Portal-Endpoint uebermittelt.</summary>
    private static readonly string[] AcceptanceScope =
    [
        "LormeVio-Bridge-Nutzungsbedingungen",
        "Datenschutz-DSGVO",
        "Haftungsausschluss",
        "Aufzeichnungs-Verantwortung-§201-StGB",
        "KI-Transkription-Mistral",
        "Dienstkuendigung-3-Monate"
    ];

    /// <summary>
    /// Read once per submission; this service never writes acceptance state back to the store.
    /// </summary>
    private readonly IConnectorSettingsStore _settingsStore;
    private readonly IPortalEventPublisher _portalEventPublisher;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<TermsAcceptanceService> _logger;

    public TermsAcceptanceService(
        IConnectorSettingsStore settingsStore,
        IPortalEventPublisher portalEventPublisher,
        IHttpClientFactory httpClientFactory,
        ILogger<TermsAcceptanceService> logger)
    {
        _settingsStore = settingsStore;
        _portalEventPublisher = portalEventPublisher;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    /// <summary>
    /// Returns Fail without any portal call when TermsAccepted is false; otherwise it waits for
    /// both portal calls, the second bounded by the 15 second timeout, before returning the
    /// activity result.
    /// </summary>
    public async Task<ConnectorActionResult> SubmitAcceptanceAsync(CancellationToken cancellationToken)
    {
        // Hier geht's nur um den Mirror in Portal-Activity + zentralen Tenant-Endpoint (best-effort).
        var settings = await _settingsStore.GetAsync(cancellationToken);

        if (!settings.TermsAccepted)
        {
            return ConnectorActionResult.Fail(
                "Nutzungsbedingungen wurden nicht akzeptiert.");
        }

        // A stored timestamp string is parsed; when it is empty or whitespace, the current UTC
        // time is used, so the acceptance is reported at submission time.
        var acceptedAt = !string.IsNullOrWhiteSpace(settings.TermsAcceptedAt)
            ? DateTimeOffset.Parse(settings.TermsAcceptedAt)
            : DateTimeOffset.UtcNow;

        // Portal-Activity als Audit-Anker — ihr Ergebnis geht an den Aufrufer zurueck.
        var request = new CreateActivityRequest
        {
            Type = "Note",
            Subject = $"LormeVio Nutzungsbedingungen akzeptiert ({settings.ClientId})",
            Description = BuildAcceptanceDescription(settings, acceptedAt),
            OccurredAt = acceptedAt
        };

        // The activity result is held here, and the central POST below runs even when this
        // activity call failed.
        var activityResult = await _portalEventPublisher.CreateActivityAsync(request, cancellationToken);

        // Best-Effort: zentrale Tenant-Status in Portal mitschreiben (404 ist ok — faellt auf Activity-Note zurueck).
        await TryPersistCentralAcceptanceAsync(settings, acceptedAt, cancellationToken);

        return activityResult;
    }

    /// <summary>
    /// The scope lines in this text restate AcceptanceScope in readable form, so a scope change
    /// must be made in both places; machine and user name come from the running process, and the
    /// time is formatted in acceptedAt's own offset.
    /// </summary>
    private static string BuildAcceptanceDescription(ConnectorSettings settings, DateTimeOffset acceptedAt)
    {
        return
            $"LormeVio Bridge Nutzungsbedingungen akzeptiert.\n\n" +
            $"Client-ID: {settings.ClientId}\n" +
            $"Mandant: {settings.TenantIdentifier}\n" +
            $"Akzeptiert von: {settings.TermsAcceptedBy}\n" +
            $"Akzeptiert am: {acceptedAt:dd.MM.yyyy HH:mm:ss}\n" +
            $"Version: {settings.TermsVersion}\n" +
            $"Rechner: {Environment.MachineName}\n" +
            $"Benutzer: {Environment.UserName}\n\n" +
            $"Umfang der Zustimmung:\n" +
            $"- Nutzungsbedingungen LormeVio Bridge\n" +
            $"- Datenschutzhinweise (DSGVO)\n" +
            $"- Haftungsausschluss\n" +
            $"- Verantwortung für Gesprächsaufzeichnungen (§ 201 StGB)\n" +
            $"- KI-Transkription über Mistral AI\n" +
            $"- Dienstkündigung mit 3 Monaten Frist";
    }

    private async Task TryPersistCentralAcceptanceAsync(
        ConnectorSettings settings,
        DateTimeOffset acceptedAt,
        CancellationToken cancellationToken)
    {
        // URL building, header setup and the send share this one try, so any exception from them
        // is logged as a warning and swallowed rather than reaching SubmitAcceptanceAsync.
        try
        {
            var baseUrl = string.IsNullOrWhiteSpace(settings.PortalBaseUrl)
                ? DefaultPortalBaseUrl
                : settings.PortalBaseUrl.TrimEnd('/');

            // The named client is created and disposed per call, and the timeout is assigned
            // before the first send, as HttpClient requires.
            using var client = _httpClientFactory.CreateClient("portal-terms");
            client.Timeout = PortalTimeout;

            using var portalRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl + TenantTermsAcceptPath);
            // Identification headers are added only for a non-blank key that is not the literal
            // "change-me" (case-insensitive); otherwise the POST is sent without the key, tenant
            // or client headers.
            if (!string.IsNullOrWhiteSpace(settings.ApiKey) &&
                !string.Equals(settings.ApiKey, "change-me", StringComparison.OrdinalIgnoreCase))
            {
                // A blank configured header name falls back to "X-Connector-ApiKey".
                var headerName = string.IsNullOrWhiteSpace(settings.ApiKeyHeaderName)
                    ? "X-Connector-ApiKey"
                    : settings.ApiKeyHeaderName;
                portalRequest.Headers.Add(headerName, settings.ApiKey);
                portalRequest.Headers.Add("X-Tenant-Id", settings.TenantIdentifier);
                portalRequest.Headers.Add("X-Client-Id", settings.ClientId);
            }
            portalRequest.Content = JsonContent.Create(new
            {
                termsVersion = settings.TermsVersion,
                acceptedAt,
                acceptedBy = settings.TermsAcceptedBy,
                acceptedFromHost = Environment.MachineName,
                bridgeVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0",
                scopes = AcceptanceScope
            });

            using var portalResponse = await client.SendAsync(portalRequest, cancellationToken);
            if (portalResponse.IsSuccessStatusCode)
            {
                _logger.LogInformation(
                    "Terms-Akzeptanz zentral im Portal persistiert (Tenant {Tenant}, Version {Version}).",
                    settings.TenantIdentifier,
                    settings.TermsVersion);
                return;
            }

            // A 404 is logged only at Debug level, so a portal without this endpoint produces no
            // warning.
            if (portalResponse.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                // Portal hat den Endpoint (noch) nicht — Activity-Note + lokale Config reichen.
                _logger.LogDebug("Portal hat tenant/terms/accept noch nicht implementiert - Activity-Notiz reicht als Audit-Anker.");
                return;
            }

            // For any other non-success status, the body is read and cut to its first 400
            // characters for the warning; a 1000-character body logs characters 0 to 399.
            var responseBody = await portalResponse.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogWarning(
                "Portal tenant/terms/accept antwortete {Status}: {Body}",
                (int)portalResponse.StatusCode,
                responseBody.Length > 400 ? responseBody[..400] : responseBody);
        }
        catch (Exception ex)
        {
            // Best-effort — darf den Akzeptanz-Flow nicht blockieren.
            _logger.LogWarning(ex, "Portal tenant/terms/accept konnte nicht erreicht werden (lokale Akzeptanz bleibt persistiert).");
        }
    }
}
