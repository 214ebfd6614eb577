/*
 * Sends the connector's calls, recordings, activities and lookups to the portal and turns each
 * answer into a result object. Public methods go through PostActionAsync (POST, status only),
 * FetchDirectoryAsync or FetchAsync (envelope data), and each of these ends in SendAsync, which
 * reads the settings on every request. A changed base URL, key or tenant therefore applies to the
 * next call without restarting. Transport failures, timeouts and error statuses come back as a
 * PortalReply with a message rather than as exceptions, while a cancellation by the caller's token
 * propagates.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Activities;
using LormeVio.Contracts.Ai;
using LormeVio.Contracts.Calls;
using LormeVio.Contracts.Compliance;
using LormeVio.Contracts.Contacts;
using LormeVio.Contracts.Health;
using LormeVio.Contracts.Routes;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Portal client behind <see cref="IPortalEventPublisher"/>. Every request goes to the settings'
/// PortalBaseUrl with the key header (ApiKeyHeaderName/ApiKey), X-Tenant-Id and X-Client-Id. Answers
/// come in the Contracts envelope <c>{ success, data, error { code, message } }</c>. A failure
/// message always names the HTTP status (callers look for "401"/"403"); 404 and an unreachable
/// portal count as "endpoint not available", 401 and 403 on connector/self as a rejected key.
/// </summary>
public sealed class PortalEventPublisher(
    HttpClient httpClient,
    IConnectorSettingsStore settingsStore,
    ILogger<PortalEventPublisher> logger) : IPortalEventPublisher
{
    /// <summary>
    /// Web defaults serialize request bodies in camelCase and bind answers case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    public async Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken)
    {
        // Data is only set after a 2xx reply, so StatusCode in the success message is never null.
        var fetched = await FetchAsync<HealthStatusResponse>(HttpMethod.Get, PortalRoutes.Status, null, cancellationToken);
        return fetched.Data is { } health
            ? ConnectorActionResult.Ok($"Portal erreichbar (HTTP {fetched.Reply.StatusCode}, Status {health.Status}).")
            : ConnectorActionResult.Fail(fetched.Message);
    }

    public Task<ConnectorActionResult> PublishAsync(CallEventRequest request, CancellationToken cancellationToken) =>
        PostActionAsync(PortalRoutes.CallEvents, request, $"Anruf {request.ExternalCallId} an das Portal übertragen.", cancellationToken);

    public async Task<ConnectorActionResult> PublishRecordingAsync(Models.CallRecordingUploadRequest request, CancellationToken cancellationToken)
    {
        // A missing file fails before any stream or request is created.
        if (!File.Exists(request.FilePath))
        {
            return ConnectorActionResult.Fail($"Aufzeichnung nicht gefunden: {request.FilePath}");
        }

        // The stream stays open until the upload ends. Disposing the form also disposes the
        // StreamContent built on it.
        await using var file = File.OpenRead(request.FilePath);
        using var form = new MultipartFormDataContent();
        // Null fields are left out of the form entirely. Dates go out in round-trip "O" format,
        // and other values use ToString, so bools arrive as True or False.
        void Add(string name, object? value)
        {
            if (value is not null)
            {
                form.Add(new StringContent(value is DateTimeOffset at ? at.ToString("O") : value.ToString()!), name);
            }
        }

        Add("externalRecordingId", request.ExternalRecordingId);
        Add("externalCallId", request.ExternalCallId);
        Add("direction", request.Direction);
        Add("phoneNumber", request.PhoneNumber);
        Add("startedAt", request.StartedAt);
        Add("endedAt", request.EndedAt);
        Add("durationSeconds", request.DurationSeconds);
        Add("consentStatus", request.ConsentStatus);
        Add("consentGranted", request.ConsentGranted);
        Add("consentSummary", request.ConsentSummary);
        Add("transcriptText", request.TranscriptText);
        Add("summaryText", request.SummaryText);
        Add("protocolText", request.ProtocolText);
        var fileContent = new StreamContent(file);
        // The media type is chosen by lower-cased extension, so .WAV and .wav both give audio/wav.
        // Any other extension is sent as application/octet-stream.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(Path.GetExtension(request.FilePath).ToLowerInvariant() switch
        {
            ".wav" => "audio/wav",
            ".mp3" => "audio/mpeg",
            _ => "application/octet-stream",
        });
        form.Add(fileContent, "file", Path.GetFileName(request.FilePath));

        // Form content cannot be retried, so a recording is sent once per call of this method.
        var reply = await SendAsync(HttpMethod.Post, PortalRoutes.CallRecordings, form, cancellationToken);
        return reply.IsSuccess
            ? ConnectorActionResult.Ok($"Aufzeichnung {request.ExternalRecordingId} an das Portal übertragen.")
            : ConnectorActionResult.Fail(reply.Message);
    }

    public Task<ConnectorActionResult> CreateActivityAsync(CreateActivityRequest request, CancellationToken cancellationToken) =>
        PostActionAsync(PortalRoutes.Activities, request, "Aktivität im Portal angelegt.", cancellationToken);

    public Task<ConnectorActionResult> CreateContactHistoryAsync(CreateContactHistoryRequest request, CancellationToken cancellationToken) =>
        PostActionAsync(PortalRoutes.PortalContactHistory, request, "Kontakthistorie im Portal angelegt.", cancellationToken);

    public Task<ContactDirectoryFetchResult> FetchContactDirectoryAsync(ContactDirectoryFetchRequest request, CancellationToken cancellationToken) =>
        FetchDirectoryAsync(PortalRoutes.ContactsDirectory, request, source: null, cancellationToken);

    public async Task<ContactDirectoryFetchResult> FetchContactDirectoryBySourceAsync(ContactDirectoryFetchRequest request, string source, CancellationToken cancellationToken)
    {
        // Outlook and Google directories may live under their own path (settings); others use the
        // portal's directory.
        var settings = await settingsStore.GetAsync(cancellationToken);
        // The match ignores case and surrounding spaces: " Outlook " selects
        // OutlookDirectoryEndpointPath. A blank configured path or any other source falls back to
        // the portal's contacts directory.
        var path = source.Trim().ToLowerInvariant() switch
        {
            "outlook" => settings.OutlookDirectoryEndpointPath,
            "google" => settings.GoogleDirectoryEndpointPath,
            _ => null,
        };
        // The source is still passed as a query parameter, so a custom endpoint can tell the
        // directories apart.
        return await FetchDirectoryAsync(string.IsNullOrWhiteSpace(path) ? PortalRoutes.ContactsDirectory : path, request, source, cancellationToken);
    }

    public async Task<LormeVioClientInfoFetchResult> FetchLormeVioClientInfoAsync(CancellationToken cancellationToken)
    {
        var fetched = await FetchAsync<LormeVioClientInfoSnapshot>(HttpMethod.Get, PortalRoutes.LormeVioClientInfo, null, cancellationToken);
        return fetched.Data is { } info
            ? LormeVioClientInfoFetchResult.Ok("Client-Informationen aus dem Portal geladen.", info)
            : LormeVioClientInfoFetchResult.Fail(fetched.Message);
    }

    public async Task<PortalAiSettingsFetchResult> FetchTenantAiSettingsAsync(CancellationToken cancellationToken)
    {
        var fetched = await FetchAsync<TenantAiSettingsResponse>(HttpMethod.Get, PortalRoutes.LormeVioAiSettings, null, cancellationToken);
        if (fetched.Data is not { } ai)
        {
            // EndpointAvailable is false for a 404 or an unreachable portal, so callers can tell a
            // missing feature from a failing one.
            return PortalAiSettingsFetchResult.Fail(fetched.Message, endpointAvailable: fetched.Reply.EndpointAvailable);
        }

        // The portal sends no vision model; the local one stays in use, as for blank model names.
        var settings = await settingsStore.GetAsync(cancellationToken);
        // A blank model name or language from the portal falls back to the local setting, a
        // missing API key becomes an empty string, and the vision model is always taken from local
        // settings.
        return PortalAiSettingsFetchResult.Ok("Portal-AI-Einstellungen geladen.", new PortalAiSettingsSnapshot(
            ai.EnableRecordingTranscription,
            ai.MistralBaseUrl,
            ai.MistralApiKey ?? string.Empty,
            ai.HasApiKey,
            ai.MistralApiKeyExpiresAt,
            ai.TranscriptionIncludedMinutesPerDay,
            ai.TranscriptionExtraMinutesPerDay,
            string.IsNullOrWhiteSpace(ai.MistralTranscriptionModel) ? settings.MistralTranscriptionModel : ai.MistralTranscriptionModel,
            string.IsNullOrWhiteSpace(ai.MistralTextModel) ? settings.MistralTextModel : ai.MistralTextModel,
            settings.MistralVisionModel,
            string.IsNullOrWhiteSpace(ai.MistralLanguage) ? settings.MistralLanguage : ai.MistralLanguage,
            ai.MistralCreateSummary,
            ai.MistralSmoothTranscript,
            ToStatus(ai.Usage)));
    }

    public async Task<PortalComplianceSettingsFetchResult> FetchTenantComplianceSettingsAsync(CancellationToken cancellationToken)
    {
        var fetched = await FetchAsync<TenantComplianceSettingsResponse>(HttpMethod.Get, PortalRoutes.LormeVioComplianceSettings, null, cancellationToken);
        // Null label lists, host lists and region become empty values, so the snapshot holds no
        // nulls in those fields.
        return fetched.Data is { } c
            ? PortalComplianceSettingsFetchResult.Ok("Portal-Compliance-Einstellungen geladen.", new PortalComplianceSettingsSnapshot(
                c.EnforcementMode, c.ComplianceLabels ?? [], c.DataResidencyRegion ?? string.Empty, c.AllowCallRecording,
                c.RequireRecordingConsent, c.AllowPortalRecordingUpload, c.AllowAiTranscription, c.AllowActHistoryExport,
                c.AllowActTranscriptHistoryExport, c.MinimizePersonalData, c.RestrictPortalBaseUrlToAllowedHosts,
                c.AllowedPortalHosts ?? [], c.RecordingRetentionDays, c.TranscriptArtifactRetentionDays, c.UpdatedAt))
            : PortalComplianceSettingsFetchResult.Fail(fetched.Message, endpointAvailable: fetched.Reply.EndpointAvailable);
    }

    public async Task<PortalTranscriptionQuotaDecisionResult> CheckTranscriptionQuotaAsync(string? recordingId, int durationSeconds, CancellationToken cancellationToken)
    {
        // The anonymous body serializes as externalRecordingId and durationSeconds, and a null
        // recording id is sent as an empty string.
        var fetched = await FetchAsync<TranscriptionQuotaDecisionResponse>(HttpMethod.Post, PortalRoutes.LormeVioTranscriptionQuotaCheck,
            new { externalRecordingId = recordingId ?? string.Empty, durationSeconds }, cancellationToken);
        return fetched.Data is { } decision
            ? PortalTranscriptionQuotaDecisionResult.Ok(decision.Message, new TranscriptionQuotaDecision(
                decision.Allowed, decision.AlreadyCounted, decision.Message, ToStatus(decision.Status)))
            : PortalTranscriptionQuotaDecisionResult.Fail(fetched.Message, endpointAvailable: fetched.Reply.EndpointAvailable);
    }

    public async Task<PortalTranscriptionQuotaStatusResult> RegisterProcessedTranscriptionAsync(string? recordingId, int durationSeconds, CancellationToken cancellationToken)
    {
        // This counts a finished transcription against the quota. The returned usage replaces the
        // caller's quota view through ToStatus.
        var fetched = await FetchAsync<TranscriptionUsageStatusResponse>(HttpMethod.Post, PortalRoutes.LormeVioTranscriptionQuotaRegister,
            new { externalRecordingId = recordingId ?? string.Empty, durationSeconds }, cancellationToken);
        return fetched.Data is { } usage
            ? PortalTranscriptionQuotaStatusResult.Ok("Transkription im Portal-Kontingent angerechnet.", ToStatus(usage))
            : PortalTranscriptionQuotaStatusResult.Fail(fetched.Message, endpointAvailable: fetched.Reply.EndpointAvailable);
    }

    public async Task<ConnectorSelfFetchResult> FetchConnectorSelfAsync(CancellationToken cancellationToken)
    {
        var fetched = await FetchAsync<ConnectorSelfResponse>(HttpMethod.Get, PortalRoutes.LormeVioConnectorSelf, null, cancellationToken);
        return fetched.Data is { } self
            ? ConnectorSelfFetchResult.Ok("Connector im Portal bestätigt.", self)
            : ConnectorSelfFetchResult.Fail(fetched.Message, endpointAvailable: fetched.Reply.EndpointAvailable, keyValid: !fetched.Reply.KeyRejected);
    }

    public async Task<PortalTenantSubscriptionLookupResult> FetchTenantSubscriptionLookupAsync(string customerCode, CancellationToken cancellationToken)
    {
        var fetched = await FetchAsync<TenantLookupResponse>(HttpMethod.Post, PortalRoutes.LormeVioOnboardingTenantLookup,
            new { customerCode }, cancellationToken);
        // Only a transport, status or JSON failure is a Fail. An answer with Exists false is a
        // successful lookup with a not-found message.
        if (fetched.Data is not { } lookup)
        {
            return PortalTenantSubscriptionLookupResult.Fail(fetched.Message);
        }

        return new PortalTenantSubscriptionLookupResult(true, lookup.Exists, lookup.SubscriptionState, lookup.TrialEndsAt, lookup.DisplayName,
            lookup.Exists ? "Mandant im Portal gefunden." : "Mandant im Portal nicht gefunden.",
            lookup.TrialExtensionAvailable, lookup.TrialExtensionNextAt, lookup.CheckoutUrl);
    }

    public async Task<PortalTrialExtensionResult> ExtendTrialAsync(int days, CancellationToken cancellationToken)
    {
        // The plan name trial-extension tells the activation route that this is an extension and
        // not a purchase.
        var fetched = await FetchAsync<TrialExtensionResponse>(HttpMethod.Post, PortalRoutes.LormeVioOnboardingSubscriptionActivate,
            new { plan = "trial-extension", days }, cancellationToken);
        return fetched.Data is { } extension
            ? new PortalTrialExtensionResult(true, true, null, $"Testphase um {days} Tage verlängert.", extension.TrialEndsAt, extension.NextExtensionAvailableAt)
            : new PortalTrialExtensionResult(false, fetched.Reply.EndpointAvailable, fetched.Reply.ErrorCode, fetched.Message, null, null);
    }

    private async Task<ContactDirectoryFetchResult> FetchDirectoryAsync(string path, ContactDirectoryFetchRequest request, string? source, CancellationToken cancellationToken)
    {
        // Query and source are escaped, so a number like +49 30 is sent as %2B49%2030 and not cut
        // at the space or read as a plus. The query string is appended to path as is.
        var query = $"?query={Uri.EscapeDataString(request.Query)}&take={request.Take}"
            + (string.IsNullOrWhiteSpace(source) ? string.Empty : "&source=" + Uri.EscapeDataString(source));
        var fetched = await FetchAsync<ContactDirectoryResponse>(HttpMethod.Get, path + query, null, cancellationToken);
        return fetched.Data is { } directory
            ? ContactDirectoryFetchResult.Ok($"{directory.Contacts?.Count ?? 0} Kontakte aus dem Portal geladen.", directory.Contacts ?? [])
            : ContactDirectoryFetchResult.Fail(fetched.Message);
    }

    private async Task<ConnectorActionResult> PostActionAsync(string path, object body, string successMessage, CancellationToken cancellationToken)
    {
        // Serializing with the runtime type keeps every property of the concrete request, not only
        // those of object.
        var reply = await SendAsync(HttpMethod.Post, path, JsonContent.Create(body, body.GetType(), options: SerializerOptions), cancellationToken);
        return reply.IsSuccess ? ConnectorActionResult.Ok(successMessage) : ConnectorActionResult.Fail(reply.Message);
    }

    /// <summary>
    /// Sends the request and reads <c>data</c> of the envelope (or the whole body without one).
    /// </summary>
    private async Task<Fetched<T>> FetchAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
        where T : class
    {
        // A null body sends a request without content, which is what the GET routes need.
        var content = body is null ? null : JsonContent.Create(body, body.GetType(), options: SerializerOptions);
        var reply = await SendAsync(method, path, content, cancellationToken);
        if (!reply.IsSuccess)
        {
            return new(reply, null, reply.Message);
        }

        try
        {
            using var document = JsonDocument.Parse(reply.Body);
            var root = document.RootElement;
            // Like the update feed, an envelope's data is unwrapped and a bare body is read whole.
            var element = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) ? data : root;
            var value = element.Deserialize<T>(SerializerOptions);
            // A literal null in data is reported as "no data" with the status, so Data is set only
            // for a parsed, non-null value.
            return value is null
                ? new(reply, null, $"Portal-Antwort (HTTP {reply.StatusCode}) enthält keine Daten.")
                : new(reply, value, reply.Message);
        }
        catch (JsonException exception)
        {
            logger.LogDebug(exception, "Portal-Antwort auf {Path} ist kein gültiges JSON.", path);
            // Invalid JSON after a 2xx is logged at debug level and returned as a failure that
            // names the status.
            return new(reply, null, $"Portal-Antwort (HTTP {reply.StatusCode}) ist kein gültiges JSON.");
        }
    }

    private async Task<PortalReply> SendAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        // Base and path are joined by plain concatenation, so the path must carry its own leading
        // slash. A missing base gives a relative string that TryCreate rejects, and that reply has
        // no status, which makes EndpointAvailable false.
        if (!Uri.TryCreate((settings.PortalBaseUrl ?? string.Empty).TrimEnd('/') + path, UriKind.Absolute, out var uri))
        {
            // The content is disposed here because no request takes ownership of it on this early
            // return.
            content?.Dispose();
            return new(null, "Portal-Adresse (PortalBaseUrl) fehlt oder ist ungültig.", string.Empty, null);
        }

        // Disposing the request also disposes its content, so callers do not dispose what they
        // pass in.
        using var request = new HttpRequestMessage(method, uri) { Content = content };
        if (!string.IsNullOrWhiteSpace(settings.ApiKey))
        {
            var headerName = string.IsNullOrWhiteSpace(settings.ApiKeyHeaderName) ? PortalHeaders.ConnectorApiKey : settings.ApiKeyHeaderName;
            request.Headers.TryAddWithoutValidation(headerName, settings.ApiKey);
        }

        if (!string.IsNullOrWhiteSpace(settings.TenantIdentifier))
        {
            request.Headers.TryAddWithoutValidation(PortalHeaders.TenantId, settings.TenantIdentifier);
        }

        if (!string.IsNullOrWhiteSpace(settings.ClientId))
        {
            // X-Client-Id is only sent by this client and not by the update download.
            request.Headers.TryAddWithoutValidation("X-Client-Id", settings.ClientId);
        }

        try
        {
            using var response = await httpClient.SendAsync(request, cancellationToken);
            // The body is read for both outcomes: a success carries the payload, and a failure
            // carries the error details read next.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            var status = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                return new(status, $"Portal antwortete mit HTTP {status}.", body, null);
            }

            var (code, message) = ReadError(body);
            logger.LogDebug("Portal {Method} {Path}: HTTP {Status} {Code}", method, path, status, code);
            // For example, 401 with code key_invalid and message Expired gives "Portal antwortete
            // mit HTTP 401 (key_invalid): Expired". A body without either gives "Portal antwortete
            // mit HTTP 401." The status number is always in the text for callers that search it.
            return new(status,
                $"Portal antwortete mit HTTP {status}{(code is null ? string.Empty : $" ({code})")}{(message is null ? "." : ": " + message)}",
                body, code);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // A status of null marks the portal as unreached, for transport errors and for HTTP
            // timeouts not requested by the caller.
            logger.LogDebug(exception, "Portal {Method} {Path} nicht erreichbar.", method, path);
            return new(null, $"Portal nicht erreichbar: {exception.Message}", string.Empty, null);
        }
    }

    /// <summary>Reads <c>error.code</c>/<c>error.message</c> (or <c>detail</c>) of an error body.</summary>
    private static (string? Code, string? Message) ReadError(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // An array or scalar body yields no details, and the message then holds only the
            // status.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                return (Text(error, "code"), Text(error, "message"));
            }

            // Without an error object, a problem-details detail field is used as the message with
            // no code.
            return (null, Text(root, "detail"));
        }
        catch (JsonException)
        {
            // An empty or non-JSON body, such as an HTML error page, also yields no details.
            return (null, null);
        }

        static string? Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// A missing usage block gives a default status object, so callers never receive a null status.
    /// </summary>
    private static TranscriptionQuotaStatus ToStatus(TranscriptionUsageStatusResponse? usage) => usage is null
        ? new TranscriptionQuotaStatus()
        : new TranscriptionQuotaStatus
        {
            DateKey = usage.DateKey,
            IncludedMinutesPerDay = usage.IncludedMinutesPerDay,
            ExtraMinutesPerDay = usage.ExtraMinutesPerDay,
            TotalMinutesPerDay = usage.TotalMinutesPerDay,
            UsedSeconds = usage.UsedSeconds,
            RemainingSeconds = usage.RemainingSeconds,
            ProcessedRecordingsCount = usage.ProcessedRecordingsCount,
            LimitReached = usage.LimitReached,
            LastProcessedAt = usage.LastProcessedAt,
        };

    /// <summary>StatusCode is null when the portal was not reached.</summary>
    private sealed record PortalReply(int? StatusCode, string Message, string Body, string? ErrorCode)
    {
        /// <summary>
        /// Any 2xx counts as success. A null status, meaning unreached or a bad URL, fails this
        /// test.
        /// </summary>
        public bool IsSuccess => StatusCode is >= 200 and < 300;

        /// <summary>
        /// Every answered status except 404 counts as available. Only a 404 or no answer at all
        /// counts as unavailable.
        /// </summary>
        public bool EndpointAvailable => StatusCode is not null and not 404;

        /// <summary>
        /// Only 401 and 403 mark the key as rejected, and other errors leave it valid.
        /// </summary>
        public bool KeyRejected => StatusCode is 401 or 403;
    }

    /// <summary>
    /// Message is the reply's message on success and the reason on failure. Data is non-null only
    /// after a successful parse.
    /// </summary>
    private sealed record Fetched<T>(PortalReply Reply, T? Data, string Message) where T : class;

    /// <summary>
    /// This is a private shape for the tenant lookup answer, bound case-insensitively under the web
    /// options.
    /// </summary>
    private sealed record TenantLookupResponse(
        bool Exists,
        string? SubscriptionState,
        DateTimeOffset? TrialEndsAt,
        string? DisplayName,
        bool? TrialExtensionAvailable,
        DateTimeOffset? TrialExtensionNextAt,
        string? CheckoutUrl);

    /// <summary>
    /// Both dates are optional, and null values are passed to the result unchanged.
    /// </summary>
    private sealed record TrialExtensionResponse(DateTimeOffset? TrialEndsAt, DateTimeOffset? NextExtensionAvailableAt);
}
