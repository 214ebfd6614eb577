// Stand-in for the product's portal (the server behind PortalBaseUrl): a small ASP.NET Core app on
// 127.0.0.1 that answers the endpoints the connector calls (Contracts' PortalRoutes), keeps what it
// is sent and answers from what it holds (PortalStore). Its licence and subscription answers always
// refuse: connector/self carries no active or trial state ("none"), the tenant lookup reports no
// subscription and the trial extension is refused with 409.
// Command line: --port N (default 7001), --tenant (DEMO), --api-key (standin-key),
// --api-key-header (X-Connector-ApiKey), --mistral-url (http://127.0.0.1:7002), --data-file (none).
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LormeVio.Contracts.Activities;
using LormeVio.Contracts.Ai;
using LormeVio.Contracts.Auth;
using LormeVio.Contracts.Calls;
using LormeVio.Contracts.Common;
using LormeVio.Contracts.Compliance;
using LormeVio.Contracts.Contacts;
using LormeVio.Contracts.Health;
using LormeVio.Contracts.Routes;
using Microsoft.Extensions.Primitives;

namespace LormeVio.Stubs.PortalStandIn;

public static class PortalStandInApp
{
    /// <summary>Portal path of the connector's provisioning (no constant in PortalRoutes).</summary>
    public const string ProvisioningRoute = "/integrations/v1/lormevio/connector/provisioning";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        builder.WebHost.UseUrls($"http://127.0.0.1:{config["port"] ?? "7001"}");
        var store = new PortalStore(config["data-file"]);
        builder.Services.AddSingleton(store);
        var tenant = config["tenant"] ?? "DEMO";
        var apiKey = config["api-key"] ?? "standin-key";
        var keyHeader = config["api-key-header"] ?? PortalHeaders.ConnectorApiKey;
        var mistralUrl = config["mistral-url"] ?? "http://127.0.0.1:7002";
        // The tenant id is not stored but derived: the 16 MD5 bytes of the upper-cased tenant name
        // form the Guid, so "demo" and "DEMO" get the same id on every run.
        var tenantId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(tenant.ToUpperInvariant())));
        var connectCodes = new ConcurrentDictionary<string, string>();

        var app = builder.Build();

        // Browser step of the connect flow: sends the browser back to the connector's loopback
        // callback with a one-time code, which exchange-code trades for the key.
        app.MapGet("/connect/lormevio-bridge", (string state, string redirect_uri) =>
        {
            if (!Uri.TryCreate(redirect_uri, UriKind.Absolute, out var callback) || !callback.IsLoopback)
            {
                return Error(400, "invalid_redirect", "Rückruf-Adresse muss auf 127.0.0.1 zeigen.");
            }

            // The code is handed out at once, without any sign-in, and stays valid until
            // exchange-code removes it. A second exchange of the same code gets invalid_code. An
            // exchange with another state also gets invalid_code and still uses the code up.
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            connectCodes[code] = state;
            return Results.Redirect($"{redirect_uri}?code={code}&state={Uri.EscapeDataString(state)}");
        });

        // The same route also answers a connector's single sign-on request (its key as bearer token,
        // RedirectUrl instead of a code) with a one-time launch link to that page.
        app.MapPost(PortalRoutes.AuthExchangeCode, (AuthExchangeCodeRequest body, HttpRequest request) =>
            body.RedirectUrl is not null
                ? request.Headers.Authorization != $"Bearer {apiKey}"
                    ? Error(401, "invalid_api_key", "Der API-Key fehlt oder ist ungültig.")
                    : Ok(new PortalSsoLaunchResponse(
                        $"{request.Scheme}://{request.Host}/auth/sso?code={Convert.ToHexString(RandomNumberGenerator.GetBytes(16))}&redirect={Uri.EscapeDataString(body.RedirectUrl)}"))
                : body.Code is not null && connectCodes.TryRemove(body.Code, out var state) && state == body.State
                    ? Results.Json(new { data = new { access_token = apiKey, key_name = "Stand-in", scopes = new[] { "connector" }, customer_code = tenant } })
                    : Error(400, "invalid_code", "Der Anmeldecode ist ungültig oder abgelaufen."));

        app.MapGet("/stand-in/received", () => store.Read(d => Results.Json(new
        {
            d.CallEvents, d.Activities, d.ContactHistory, d.Recordings, d.Feedback, d.TermsAcceptances, d.QuotaRegistrations, d.ScreenCaptures,
        })));

        // Every portal route below needs the key; a tenant header, where sent, must name the tenant.
        var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            var headers = context.HttpContext.Request.Headers;
            // Only the one key from --api-key opens these routes, read from the header named by
            // --api-key-header; a missing header compares unequal and gets 401.
            if (headers[keyHeader] != apiKey)
            {
                return Error(401, "invalid_api_key", "Der API-Key fehlt oder ist ungültig.");
            }

            var sentTenant = headers[PortalHeaders.TenantId];
            if (!StringValues.IsNullOrEmpty(sentTenant) && !string.Equals(sentTenant, tenant, StringComparison.OrdinalIgnoreCase))
            {
                return Error(403, "tenant_mismatch", "Der Key gehört nicht zu diesem Mandanten.");
            }

            return await next(context);
        });

        api.MapGet(PortalRoutes.Status, () => Ok(new HealthStatusResponse("Healthy", DateTimeOffset.UtcNow, [])));

        // Key id, key name and expiry are fixed values here; only the customer id, the first
        // user's e-mail and the permissions come from the store.
        api.MapGet(PortalRoutes.LormeVioConnectorSelf, () => Ok(store.Read(d => new
        {
            keyId = "standin-key-1",
            tenantId,
            tenantIdentifier = tenant,
            keyName = "Stand-in",
            expiresAt = (DateTimeOffset?)null,
            serverTimeUtc = DateTimeOffset.UtcNow,
            customerId = d.CustomerId,
            userEmail = d.Users.FirstOrDefault()?.Email,
            // Never an active or trial state.
            subscriptionState = "none",
            trialEndsAt = (string?)null,
            subscriptionEndsAt = (string?)null,
            permissions = d.Permissions,
        })));

        api.MapPost(PortalRoutes.LormeVioOnboardingTenantLookup, (TenantLookupRequest body) =>
        {
            var exists = string.Equals(body.CustomerCode?.Trim(), tenant, StringComparison.OrdinalIgnoreCase);
            return Ok(new
            {
                exists,
                subscriptionState = exists ? "none" : null,
                trialEndsAt = (DateTimeOffset?)null,
                displayName = exists ? tenant : null,
                trialExtensionAvailable = false,
                trialExtensionNextAt = (DateTimeOffset?)null,
                checkoutUrl = (string?)null,
            });
        });

        api.MapPost(PortalRoutes.LormeVioOnboardingSubscriptionActivate, () =>
            Error(409, "trial_extension_unavailable", "Für diesen Mandanten ist keine Testphase verfügbar, die verlängert werden kann."));

        api.MapPost(PortalRoutes.CallEvents, (CallEventRequest body) =>
        {
            if (!store.Read(d => d.Permissions.AllowCallJournalSync))
            {
                return Error(403, "call_journal_sync_disabled", "Der Anruflisten-Sync ist für diesen Connector deaktiviert.");
            }

            return Invalid(body) ?? store.Write(d =>
            {
                d.CallEvents.Add(body);
                return Ok(new CallActionResponse("accepted", "Anruf gespeichert.", body.ExternalCallId));
            });
        });

        api.MapPost(PortalRoutes.CallRecordings, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? Field(string name) => form.TryGetValue(name, out var value) && !StringValues.IsNullOrEmpty(value) ? value.ToString() : null;
            var file = form.Files.GetFile("file");
            if (file is null)
            {
                return Error(400, "file_missing", "Die Aufzeichnungsdatei fehlt.");
            }

            var upload = new CallRecordingUploadRequest
            {
                ExternalRecordingId = Field("externalRecordingId") ?? string.Empty,
                ExternalCallId = Field("externalCallId"),
                Direction = Field("direction") ?? "Unknown",
                PhoneNumber = Field("phoneNumber") ?? string.Empty,
                StartedAt = DateTimeOffset.TryParse(Field("startedAt"), out var started) ? started : DateTimeOffset.UtcNow,
                EndedAt = DateTimeOffset.TryParse(Field("endedAt"), out var ended) ? ended : null,
                DurationSeconds = int.TryParse(Field("durationSeconds"), out var duration) ? duration : 0,
                ConsentStatus = Field("consentStatus"),
                ConsentGranted = bool.TryParse(Field("consentGranted"), out var granted) ? granted : null,
                ConsentSummary = Field("consentSummary"),
                TranscriptText = Field("transcriptText"),
                SummaryText = Field("summaryText"),
                ProtocolText = Field("protocolText"),
            };
            if (Invalid(upload) is { } invalid)
            {
                return invalid;
            }

            await using var content = file.OpenReadStream();
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(content));
            return store.Write(d =>
            {
                // Recording ids follow the list length, so the third stored upload is rec-3.
                var recordingId = $"rec-{d.Recordings.Count + 1}";
                d.Recordings.Add(new(recordingId, upload, file.FileName, file.ContentType, file.Length, hash, DateTimeOffset.UtcNow));
                return Ok(new CallRecordingUploadResponse("stored", "Aufzeichnung gespeichert.", recordingId, null, null));
            });
        });

        api.MapPost(PortalRoutes.Activities, (CreateActivityRequest body) => Invalid(body) ?? store.Write(d =>
        {
            d.Activities.Add(body);
            return Ok(new { id = d.Activities.Count });
        }));

        api.MapPost(PortalRoutes.PortalContactHistory, (CreateContactHistoryRequest body) => store.Write(d =>
        {
            d.ContactHistory.Add(body);
            return Ok(new CreateContactHistoryResponse
            {
                Id = d.ContactHistory.Count, CustomerId = body.CustomerId, ContactId = body.ContactId, Event = body.Event,
                Details = body.Details, SourceSystem = "LormeVio Bridge", StartedAt = body.StartedAt, EndedAt = body.EndedAt,
                ExternalCallId = body.ExternalCallId,
            });
        }));

        api.MapGet(PortalRoutes.ContactsDirectory, (string? query, int? take, string? source) => store.Read(d =>
        {
            var text = query is null or "*" ? string.Empty : query.Trim();
            var contacts = d.Contacts
                .Where(c => string.IsNullOrEmpty(source) || c.Sources?.ContainsKey(source) == true)
                .Where(c => text.Length == 0 || new[] { c.Name, c.Number, c.Phone, c.Mobile, c.Email, c.Info }
                    .Any(v => v.Contains(text, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // At most take contacts are returned (250 when take is missing or not positive), while
            // the total counts every match; a missing query or "*" matches every contact.
            return Ok(new ContactDirectoryResponse(contacts.Take(take is > 0 ? take.Value : 250).ToList(), contacts.Count, DateTimeOffset.UtcNow));
        }));

        api.MapGet(PortalRoutes.Users, () => store.Read(d => Ok(new { users = d.Users })));

        api.MapGet(PortalRoutes.LormeVioClientInfo, (HttpRequest request) => store.Read(d =>
            Ok(d.ClientInfo with { TenantId = d.ClientInfo.TenantId ?? tenant, ClientId = d.ClientInfo.ClientId ?? request.Headers["X-Client-Id"].ToString() })));

        api.MapGet(PortalRoutes.LormeVioAiSettings, () => store.Read(d =>
        {
            var ai = d.Ai;
            return Ok(new TenantAiSettingsResponse(
                tenantId, tenant, ai.EnableRecordingTranscription, mistralUrl, ai.MistralApiKey,
                !string.IsNullOrWhiteSpace(ai.MistralApiKey), DateTimeOffset.UtcNow.AddMinutes(ai.MistralApiKeyLifetimeMinutes),
                ai.TranscriptionIncludedMinutesPerDay, ai.TranscriptionExtraMinutesPerDay, ai.MistralTranscriptionModel,
                ai.MistralTextModel, ai.MistralLanguage, ai.MistralCreateSummary, ai.MistralSmoothTranscript,
                DateTimeOffset.UtcNow, Usage(d)));
        }));

        api.MapGet(PortalRoutes.LormeVioComplianceSettings, () => store.Read(d =>
        {
            var c = d.Compliance;
            return Ok(new TenantComplianceSettingsResponse(
                tenantId, tenant, c.EnforcementMode, c.ComplianceLabels, c.DataResidencyRegion, c.AllowCallRecording,
                c.RequireRecordingConsent, c.AllowPortalRecordingUpload, c.AllowAiTranscription, c.AllowActHistoryExport,
                c.AllowActTranscriptHistoryExport, c.MinimizePersonalData, c.RestrictPortalBaseUrlToAllowedHosts,
                c.AllowedPortalHosts, c.RecordingRetentionDays, c.TranscriptArtifactRetentionDays, DateTimeOffset.UtcNow));
        }));

        // The check only reads the day's usage (a 0-second probe is answered too); register counts it.
        api.MapPost(PortalRoutes.LormeVioTranscriptionQuotaCheck, (TranscriptionQuotaCheckRequest body) => store.Read(d =>
        {
            var usage = Usage(d);
            var counted = IsCounted(d, body.ExternalRecordingId, usage.DateKey);
            // Example: with 30 included and 0 extra minutes (1800 s) and 1700 s registered today,
            // a 120-second recording is refused (1820 > 1800) unless its id is already counted
            // today; a negative duration counts as 0.
            var allowed = counted || usage.UsedSeconds + Math.Max(0, body.DurationSeconds) <= usage.TotalMinutesPerDay * 60;
            var message = counted ? "Aufzeichnung ist heute bereits angerechnet."
                : allowed ? "Aufzeichnung liegt im heutigen Kontingent." : "Das heutige Transkriptionskontingent ist ausgeschöpft.";
            return Ok(new TranscriptionQuotaDecisionResponse(allowed, counted, message, usage));
        }));

        api.MapPost(PortalRoutes.LormeVioTranscriptionQuotaRegister, (TranscriptionQuotaCheckRequest body) => store.Write(d =>
        {
            var dateKey = Usage(d).DateKey;
            // Zero or negative durations, blank ids and ids already counted today are skipped, so
            // repeating a registration does not count twice; the answer is the usage after the
            // change.
            if (body.DurationSeconds > 0 && !string.IsNullOrWhiteSpace(body.ExternalRecordingId) && !IsCounted(d, body.ExternalRecordingId, dateKey))
            {
                d.QuotaRegistrations.Add(new(body.ExternalRecordingId, body.DurationSeconds, dateKey, DateTimeOffset.UtcNow));
            }

            return Ok(Usage(d));
        }));

        api.MapPost(PortalRoutes.Feedback, (JsonElement body) => store.Write(d =>
        {
            d.Feedback.Add(body);
            return Ok(new { referenceId = body.TryGetProperty("referenceId", out var id) ? id.GetString() : null });
        }));

        api.MapPost(PortalRoutes.LormeVioTenantTermsAccept, (JsonElement body) => store.Write(d =>
        {
            d.TermsAcceptances.Add(body);
            return Ok(new { accepted = true });
        }));

        api.MapGet(ProvisioningRoute, () => store.Read(d => Ok(new
        {
            d.Provisioning.Version,
            portalUser = d.Users.FirstOrDefault()?.Email,
            d.Provisioning.WizardCompleted,
            d.Provisioning.SipAccounts,
        })));

        // The bridge's version feed and its installer download (the download needs no key). The
        // installer is a stand-in file made from the version; size and SHA-256 are its own unless
        // the release data announces another size.
        static byte[] BridgeInstaller(string version) =>
            Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat($"LormeVio Bridge {version}: Stand-in-Installer.\n", 4000)));
        api.MapGet(PortalRoutes.LormeVioConnectorVersion, (HttpRequest request) => store.Read(d =>
        {
            var release = d.BridgeRelease;
            var installer = BridgeInstaller(release.LatestVersion);
            return Ok(new
            {
                release.LatestVersion,
                downloadUrl = $"{request.Scheme}://{request.Host}/downloads/lormevio-bridge/{release.LatestVersion}/LormeVioBridgeSetup.msi",
                release.ReleaseNotes,
                release.Mandatory,
                release.PublishedAt,
                downloadSha256 = Convert.ToHexString(SHA256.HashData(installer)),
                downloadSize = release.DownloadSize ?? installer.Length,
            });
        }));
        app.MapGet("/downloads/lormevio-bridge/{version}/LormeVioBridgeSetup.msi", (string version) =>
            Results.File(BridgeInstaller(version), "application/x-msi"));

        // The upload target of screen captures (the connector's ScreenCaptureUploadEndpointUrl, here
        // /stand-in/screen-captures): takes the multipart upload ("kind", "file") with the key in the header
        // --screen-upload-key-header (X-Api-Key) and keeps what it got (shown by /stand-in/received).
        var screenKeyHeader = config["screen-upload-key-header"] ?? "X-Api-Key";
        app.MapPost("/stand-in/screen-captures", async (HttpRequest request) =>
        {
            if (request.Headers[screenKeyHeader] != apiKey)
            {
                return Error(401, "invalid_api_key", "Der API-Key fehlt oder ist ungültig.");
            }

            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file)
            {
                return Error(400, "file_missing", "Die Datei fehlt.");
            }

            await using var content = file.OpenReadStream();
            var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(content));
            return store.Write(d =>
            {
                d.ScreenCaptures.Add(new(form["kind"].ToString(), file.FileName, file.ContentType, file.Length, hash, DateTimeOffset.UtcNow));
                return Ok(new { stored = d.ScreenCaptures.Count });
            });
        });

        // MicroSIP release feed (MicroSipUpdateService) and the portable package it names: a zip
        // with the release notes of the version held in PortalData.MicroSipRelease.
        const string microSipDownloadRoute = "/integrations/v1/lormevio/releases/microsip-portable/download";
        static byte[] MicroSipPackage(PortalMicroSipRelease release)
        {
            using var zip = new MemoryStream();
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create))
            {
                var entry = archive.CreateEntry("release-notes.txt");
                entry.LastWriteTime = release.PublishedAt;
                using var writer = new StreamWriter(entry.Open());
                writer.Write($"MicroSIP {release.Version}\r\n{release.ReleaseNotes}\r\n");
            }

            return zip.ToArray();
        }

        api.MapGet(PortalRoutes.LormeVioMicroSipLatestRelease, () => store.Read(d =>
        {
            var package = MicroSipPackage(d.MicroSipRelease);
            return Ok(new
            {
                latestVersion = d.MicroSipRelease.Version,
                downloadUrl = microSipDownloadRoute,
                downloadSha256 = Convert.ToHexStringLower(SHA256.HashData(package)),
                downloadSize = package.Length,
                releaseNotes = d.MicroSipRelease.ReleaseNotes,
                publishedAt = d.MicroSipRelease.PublishedAt,
            });
        }));

        api.MapGet(microSipDownloadRoute, () => store.Read(d =>
            Results.File(MicroSipPackage(d.MicroSipRelease), "application/zip", $"MicroSIP-{d.MicroSipRelease.Version}.zip")));

        return app;
    }

    private static TranscriptionUsageStatusResponse Usage(PortalData data)
    {
        var dateKey = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd");
        var today = data.QuotaRegistrations.Where(r => r.DateKey == dateKey).ToList();
        var total = data.Ai.TranscriptionIncludedMinutesPerDay + data.Ai.TranscriptionExtraMinutesPerDay;
        var used = today.Sum(r => r.DurationSeconds);
        var remaining = Math.Max(0, total * 60 - used);
        return new(dateKey, data.Ai.TranscriptionIncludedMinutesPerDay, data.Ai.TranscriptionExtraMinutesPerDay, total,
            used, remaining, today.Count, remaining <= 0, today.Count == 0 ? null : today.Max(r => r.At));
    }

    private static bool IsCounted(PortalData data, string recordingId, string dateKey) =>
        data.QuotaRegistrations.Any(r => r.DateKey == dateKey && r.ExternalRecordingId == recordingId);

    private static IResult Ok<T>(T data) => Results.Json(ApiResponse<T>.Ok(data));

    private static IResult Error(int status, string code, string message) =>
        Results.Json(ApiResponse.Fail(code, message), statusCode: status);

    private static IResult? Invalid(object model)
    {
        var results = new List<ValidationResult>();
        return Validator.TryValidateObject(model, new ValidationContext(model), results, validateAllProperties: true)
            ? null
            : Error(400, "validation_failed", string.Join(" ", results.Select(r => r.ErrorMessage)));
    }

    private sealed record TenantLookupRequest(string? CustomerCode);
}
