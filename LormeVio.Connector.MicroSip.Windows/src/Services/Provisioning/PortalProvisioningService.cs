/*
 * Fetches the configuration the portal assigns to this connector and merges it into the local
 * settings. Calls are serialised, and each outcome is kept as LastResult. Each call first checks
 * the MicroSIP read permission and loads the settings. It then sends one GET with the connector
 * key and tenant headers. The call stops early with NotAvailable, Failed or UpToDate where the
 * checks below decide. Otherwise it saves one new settings record. That record holds the merged
 * SIP profiles, the chosen active profile, the root SIP fields copied from it, the wizard state
 * and the applied version. Callers cancelling get an exception rather than a result.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Routes;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services.Provisioning;

/// <summary>
/// Holt die dem Connector im Portal zugewiesene Konfiguration (SIP-Konten, Assistent erledigt) und
/// übernimmt sie in die lokalen Einstellungen. Without force, a version that is already applied
/// is left alone (UpToDate); 404 or an unreachable portal give NotAvailable.
/// </summary>
public sealed class PortalProvisioningService(
    IConnectorSettingsStore settingsStore,
    IConnectorPermissionsService permissionsService,
    IHttpClientFactory httpClientFactory,
    ILogger<PortalProvisioningService> logger) : IPortalProvisioningService
{
    /// <summary>Portal path of the assigned configuration (PortalRoutes has no constant for it).</summary>
    private const string ProvisioningPath = "/integrations/v1/lormevio/connector/provisioning";
    private static readonly TimeSpan PortalTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One caller at a time may read, merge and save settings, so two overlapping applies cannot
    /// each save a merge of the same old settings.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PortalProvisioningApplyResult LastResult { get; private set; } =
        new(PortalProvisioningOutcome.NotAttempted, "Es wurde noch keine Portal-Konfiguration angewendet.", null, null, null, null, false, 0);

    public async Task<PortalProvisioningApplyResult> ApplyAsync(bool force, string trigger, CancellationToken cancellationToken)
    {
        // If waiting is cancelled, the exception is thrown before the try block, so Release is
        // never called without a matching acquire.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            LastResult = await ApplyCoreAsync(force, trigger, cancellationToken);
            logger.LogInformation("Portal-Provisioning ({Trigger}): {Outcome} — {Message}", trigger, LastResult.Outcome, LastResult.Message);
            return LastResult;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<PortalProvisioningApplyResult> ApplyCoreAsync(bool force, string trigger, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // All results of one call share the same timestamp and trigger; without a document,
        // version and portal user are null and the wizard flag is false.
        PortalProvisioningApplyResult Result(PortalProvisioningOutcome outcome, string message, ProvisioningDocument? document = null, int applied = 0) =>
            new(outcome, message, now, trigger, document?.Version, document?.PortalUser, document?.WizardCompleted ?? false, applied);

        // The permission check comes before any network traffic, so a connector without read
        // permission never contacts the portal.
        if (!permissionsService.IsAllowed(p => p.AllowMicroSipConfigRead))
        {
            return Result(PortalProvisioningOutcome.NotAvailable, "Das Portal gibt die MicroSIP-Konfiguration für diesen Connector nicht frei.");
        }

        var settings = await settingsStore.GetAsync(cancellationToken);
        ProvisioningDocument? document;
        try
        {
            using var client = httpClientFactory.CreateClient("portal-provisioning");
            // A timeout surfaces as TaskCanceledException while the caller's token is still live,
            // so the filter below reports it as NotAvailable.
            client.Timeout = PortalTimeout;
            using var request = new HttpRequestMessage(HttpMethod.Get, (settings.PortalBaseUrl ?? string.Empty).TrimEnd('/') + ProvisioningPath);
            // Both the key header and the tenant header are sent only when an API key is set; the
            // header name falls back to the default connector key header.
            if (!string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                var headerName = string.IsNullOrWhiteSpace(settings.ApiKeyHeaderName) ? PortalHeaders.ConnectorApiKey : settings.ApiKeyHeaderName;
                request.Headers.TryAddWithoutValidation(headerName, settings.ApiKey);
                request.Headers.TryAddWithoutValidation(PortalHeaders.TenantId, settings.TenantIdentifier);
            }

            using var response = await client.SendAsync(request, cancellationToken);
            // A 404 means no configuration is assigned, which counts as NotAvailable; any other
            // non-success status, such as 500, is Failed.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return Result(PortalProvisioningOutcome.NotAvailable, "Das Portal hält für diesen Connector keine Konfiguration bereit (HTTP 404).");
            }

            if (!response.IsSuccessStatusCode)
            {
                return Result(PortalProvisioningOutcome.Failed, $"Portal antwortete mit HTTP {(int)response.StatusCode}.");
            }

            var envelope = await response.Content.ReadFromJsonAsync<ProvisioningEnvelope>(SerializerOptions, cancellationToken);
            document = envelope?.Data;
        }
        catch (JsonException)
        {
            return Result(PortalProvisioningOutcome.Failed, "Portal-Antwort ist kein gültiges JSON.");
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException && !cancellationToken.IsCancellationRequested)
        {
            // Only HTTP, timeout and invalid-operation errors count as unreachable, and only while
            // the caller has not cancelled; other exceptions propagate.
            return Result(PortalProvisioningOutcome.NotAvailable, $"Portal nicht erreichbar: {exception.Message}");
        }

        if (document is null)
        {
            return Result(PortalProvisioningOutcome.Failed, "Portal-Antwort enthält keine Konfiguration.");
        }

        // Only a non-null version equal to the applied one is skipped; a null version is applied
        // every time, and force always applies.
        if (!force && document.Version is not null && document.Version == settings.PortalProvisioningAppliedVersion)
        {
            return Result(PortalProvisioningOutcome.UpToDate, $"Portal-Konfiguration {document.Version} ist bereits angewendet.", document);
        }

        // Portal accounts replace local profiles with the same id; other local profiles stay.
        var accounts = (document.SipAccounts ?? []).Where(a => !string.IsNullOrWhiteSpace(a.ProfileId)).ToList();
        var portalIds = accounts.Select(a => a.ProfileId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Local profiles come first in their order, then portal accounts. For example, local [A,
        // B] with portal [b, C] gives [A, b, C].
        var profiles = settings.MicroSipProfiles.Where(p => !portalIds.Contains(p.ProfileId)).Concat(accounts).ToList();
        // The current active id survives if any merged profile matches it; otherwise the first
        // portal account becomes active, else the old id is kept unchanged.
        var activeProfileId = profiles.Any(p => string.Equals(p.ProfileId, settings.ActiveMicroSipProfileId, StringComparison.OrdinalIgnoreCase))
            ? settings.ActiveMicroSipProfileId
            : accounts.FirstOrDefault()?.ProfileId ?? settings.ActiveMicroSipProfileId;
        // The portal can only mark the wizard complete, and only when it was not already
        // completed; it never resets local wizard progress.
        var wizardState = document.WizardCompleted && settings.WizardState.CompletedAt is null
            ? settings.WizardState with { CompletedAt = now, CompletedSteps = ConnectorWizardState.OrderedSteps.ToArray() }
            : settings.WizardState;

        // The root SIP fields are the active profile's editing surface (the store syncs the active
        // profile from them), so they take the active profile's values.
        var active = profiles.FirstOrDefault(p => string.Equals(p.ProfileId, activeProfileId, StringComparison.OrdinalIgnoreCase));
        // Each root SIP field falls back to its current value when the active profile is missing
        // or leaves that field null.
        await settingsStore.SaveAsync(settings with
        {
            MicroSipProfiles = profiles,
            ActiveMicroSipProfileId = activeProfileId,
            SipProvider = active?.SipProvider ?? settings.SipProvider,
            SipProviderPresetId = active?.SipProviderPresetId ?? settings.SipProviderPresetId,
            SipServer = active?.SipServer ?? settings.SipServer,
            SipDomain = active?.SipDomain ?? settings.SipDomain,
            SipUsername = active?.SipUsername ?? settings.SipUsername,
            SipAuthId = active?.SipAuthId ?? settings.SipAuthId,
            SipPassword = active?.SipPassword ?? settings.SipPassword,
            SipDisplayName = active?.SipDisplayName ?? settings.SipDisplayName,
            SipProxy = active?.SipProxy ?? settings.SipProxy,
            SipTransport = active?.SipTransport ?? settings.SipTransport,
            SipVoicemailNumber = active?.SipVoicemailNumber ?? settings.SipVoicemailNumber,
            WizardState = wizardState,
            PortalProvisioningAppliedVersion = document.Version,
            PortalProvisioningAppliedAt = now,
            PortalProvisioningPortalUser = document.PortalUser,
        }, cancellationToken);

        // The count covers only portal accounts that had a profile id.
        return Result(PortalProvisioningOutcome.Applied,
            $"Portal-Konfiguration {document.Version} angewendet: {accounts.Count} SIP-Konto/-Konten übernommen.", document, accounts.Count);
    }

    /// <summary>
    /// Web serializer defaults match property names like "data" and "sipAccounts" without regard to
    /// case.
    /// </summary>
    private sealed record ProvisioningEnvelope(ProvisioningDocument? Data);

    private sealed record ProvisioningDocument(
        string? Version,
        string? PortalUser,
        bool WizardCompleted,
        IReadOnlyList<MicroSipProfileSettings>? SipAccounts);
}
