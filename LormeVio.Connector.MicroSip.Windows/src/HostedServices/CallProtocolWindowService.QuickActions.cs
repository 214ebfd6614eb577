/*
 * Handles user-triggered actions on a call protocol session. It writes a manual history entry to
 * up to three targets (portal, ACT!, ACT! Web), opens portal, ACT! Web or caller-profile views for
 * the call, and builds an AI summary from a transcript that already exists. Each public method
 * first resolves the session with TryResolveSession and returns that failure early. Settings are
 * read from _settingsStore inside each action, and every awaited call passes
 * _shutdownTokenSource.Token. Results are written back onto the session and shown by EnsureWindow,
 * and summary job state is kept in _transcriptionStates under _transcriptionStateGate.
 */
using System.Text.Json;
using System.Linq;
using LormeVio.Connector.MicroSip.Windows.IpcServer;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Utilities;
using LormeVio.Contracts.Auth;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

public sealed partial class CallProtocolWindowService : IHostedService, ICallProtocolPresenter, IDisposable
{
    /// <summary>
    /// Each selected target is written on its own, so one target failing does not stop the others.
    /// The per-target results are then merged into one composite result.
    /// </summary>
    public async Task<ConnectorActionResult> CreateManualProtocolHistoryAsync(CallProtocolHistoryRequest request)
    {
        if (!TryResolveSession(request.SessionId, out var session, out var missingSessionError)) return missingSessionError;
        // The request is rejected before any text is built or any network call is made when no
        // target flag is set.
        if (!request.SendToPortal && !request.SendToAct && !request.SendToActWeb) return ConnectorActionResult.Fail("Bitte mindestens ein Ziel auswählen.");
        var snapshot = ToSnapshot(session);
        var baseSubject = BuildHistorySubject(snapshot);
        var baseDescription = BuildHistoryDescription(snapshot);
        // Candidates are passed from most specific to the generated default. A blank request
        // subject or description therefore falls back to the text built from the snapshot.
        var subject = ResolvePreferredValue(request.Subject, baseSubject);
        var description = ResolvePreferredValue(request.Description, baseDescription);
        // The portal and ACT! texts each fall back first to the shared request text and then to
        // the generated base. The ACT! values are used for both ACT! and ACT! Web.
        var portalSubject = ResolvePreferredValue(request.PortalSubject, subject, baseSubject);
        var portalDescription = ResolvePreferredValue(request.PortalDescription, description, baseDescription);
        var actSubject = ResolvePreferredValue(request.ActSubject, subject, baseSubject);
        var actDescription = ResolvePreferredValue(request.ActDescription, description, baseDescription);
        var summaryLines = new List<string>();
        ConnectorActionResult? portalEventResult = null;
        ConnectorActionResult? actHistoryResult = null;
        ConnectorActionResult? actWebHistoryResult = null;
        if (request.SendToPortal)
        {
            var (contactExternalId, companyExternalId) = ResolvePortalTargetIds(session);
            // Portal limits differ by field: details are cut to 5000 characters, the activity
            // subject to 200, and the contact-history Event to 100.
            var portalDetails = TruncateForPortal(portalDescription, 5000);
            var portalActivitySubject = TruncateForPortal(portalSubject, 200);
            var portalCustomerId = _permissionsService.CustomerId;
            // The `is > 0` pattern treats a null, zero or negative request contact id as absent
            // and falls back to the id resolved from the session.
            var portalContactId = request.PortalContactId is > 0 ? request.PortalContactId.Value : ResolvePortalContactIdFromSession(session);
            // The contact-history endpoint needs both a positive contact id and a positive
            // customer id. Otherwise a generic "Call" activity is created, keyed by the external
            // contact and company ids. For example, PortalContactId 0 with no id on the session
            // takes the activity path.
            if (portalContactId > 0 && portalCustomerId is > 0)
            {
                // Settings are read here only to fill TenantId and ClientId.
                var settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
                // Direction is matched case-insensitively and sent as exactly "Inbound",
                // "Outbound" or "Unknown", so "inbound" becomes "Inbound" and "" becomes
                // "Unknown". A call that was never answered is sent as "missed", and a negative
                // duration is clamped to 0. A missing end time is replaced by the current UTC
                // time, and blank strings are sent as null.
                portalEventResult = await _portalEventPublisher.CreateContactHistoryAsync(new LormeVio.Contracts.Activities.CreateContactHistoryRequest { CustomerId = portalCustomerId.Value, ContactId = portalContactId, Event = TruncateForPortal(portalSubject, 100), Details = portalDetails, PhoneNumber = string.IsNullOrWhiteSpace(session.PhoneNumber) ? null : session.PhoneNumber, Direction = string.Equals(session.Direction, "Inbound", StringComparison.OrdinalIgnoreCase) ? "Inbound" : string.Equals(session.Direction, "Outbound", StringComparison.OrdinalIgnoreCase) ? "Outbound" : "Unknown", CallStatus = session.AnsweredAt is null ? "missed" : "answered", DurationSeconds = Math.Max(0, session.DurationSeconds), StartedAt = session.StartedAt, AnsweredAt = session.AnsweredAt, EndedAt = session.EndedAt ?? DateTimeOffset.UtcNow, ExternalCallId = string.IsNullOrWhiteSpace(session.ExternalCallId) ? null : session.ExternalCallId, TenantId = string.IsNullOrWhiteSpace(settings.TenantIdentifier) ? null : settings.TenantIdentifier, ClientId = string.IsNullOrWhiteSpace(settings.ClientId) ? null : settings.ClientId }, _shutdownTokenSource.Token);
            }
            else
            {
                portalEventResult = await _portalEventPublisher.CreateActivityAsync(new LormeVio.Contracts.Activities.CreateActivityRequest { Type = "Call", Subject = portalActivitySubject, Description = portalDetails, OccurredAt = session.EndedAt ?? DateTimeOffset.UtcNow, ContactExternalId = contactExternalId, CompanyExternalId = companyExternalId }, _shutdownTokenSource.Token);
            }
            // The status text is stored on the session so the window can show it, and it is also
            // added to the summary lines.
            session.PortalEventStatus = BuildStatusText("Portal-Historieneintrag", portalEventResult);
            summaryLines.Add(session.PortalEventStatus);
        }
        if (request.SendToAct)
        {
            // The ACT! entry uses the current local time as its start, not session.StartedAt. The
            // end is start plus the clamped duration, so a 95-second call ends 95 s after now.
            var startTime = DateTimeOffset.Now;
            var durationSeconds = Math.Max(0, session.DurationSeconds);
            var endTime = startTime.AddSeconds(durationSeconds);
            // HistoryKey is "manual-history:" plus the session id. ExternalCallId falls back to
            // the session id only when it is null; an empty string is kept.
            actHistoryResult = await _actFrameworkDirectoryClient.CreateCallHistoryAsync(new ActCallHistoryRequest { HistoryKey = $"manual-history:{session.SessionId}", EntryKind = "call", ExternalCallId = session.ExternalCallId ?? session.SessionId, PhoneNumber = session.PhoneNumber, Direction = session.Direction, StartedAt = startTime, AnsweredAt = session.AnsweredAt, EndedAt = endTime, DurationSeconds = durationSeconds, Source = "LormeVio Protokoll", Regarding = actSubject, Details = actDescription }, _shutdownTokenSource.Token);
            // The raw ACT! result passes through FailWhenNoActMatch before its status text is
            // built, so the stored status reflects that check.
            actHistoryResult = FailWhenNoActMatch(actHistoryResult);
            session.ActHistoryStatus = BuildStatusText("ACT!-Historieneintrag", actHistoryResult);
            summaryLines.Add(session.ActHistoryStatus);
        }
        if (request.SendToActWeb)
        {
            var actWebSettings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
            // The contact id is resolved in this order: the entity id already on the session, then
            // the local pool, then a phone search. The search takes the first hit that has a
            // non-blank ExternalId.
            var contactId = session.ActWebEntityId ?? string.Empty;
            if (string.IsNullOrWhiteSpace(contactId)) contactId = await TryResolveActWebIdFromLocalPoolAsync(session, _shutdownTokenSource.Token) ?? string.Empty;
            // An exception from the phone lookup is only logged at debug level and leaves
            // contactId empty. The local-pool lookup above is not inside this try.
            if (string.IsNullOrWhiteSpace(contactId) && !string.IsNullOrWhiteSpace(session.PhoneNumber)) { try { var lookup = await _actWebApiDirectoryClient.SearchContactsByPhoneAsync(session.PhoneNumber, _shutdownTokenSource.Token); if (lookup.Success && lookup.Items.Count > 0) { var first = lookup.Items.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.ExternalId)); contactId = first?.ExternalId ?? string.Empty; } } catch (Exception ex) { _logger.LogDebug(ex, "ACT! Web Phone-Lookup fehlgeschlagen."); } }
            var startTime = DateTimeOffset.Now;
            var durationSeconds = Math.Max(0, session.DurationSeconds);
            var endTime = startTime.AddSeconds(durationSeconds);
            // The create call is made even if contactId is still empty. CompanyId is always empty,
            // and the history type id from settings is sent as its string form.
            actWebHistoryResult = await _actWebApiDirectoryClient.CreateCallHistoryAsync(new ActWebHistoryCreateRequest { ContactId = contactId, CompanyId = string.Empty, Regarding = actSubject, Details = actDescription, StartTime = startTime, EndTime = endTime, DurationSeconds = durationSeconds, HistoryTypeId = actWebSettings.ActHistoryTypeId.ToString(), PhoneNumber = session.PhoneNumber }, _shutdownTokenSource.Token);
            // Unlike the other two targets, the ACT! Web status is only added to the summary and
            // is not stored on the session.
            summaryLines.Add(BuildStatusText("ACT! Web-Historieneintrag", actWebHistoryResult));
        }
        // One successful target is enough to mark the session captured. Null results stand for
        // targets that were not selected.
        if (portalEventResult?.Success == true || actHistoryResult?.Success == true || actWebHistoryResult?.Success == true) session.Captured = true;
        EnsureWindow(session, bringToFront: true);
        return BuildPerTargetCompositeResult(summaryLines, portalEventResult, actHistoryResult, actWebHistoryResult);
    }

    /// <summary>
    /// Chooses a branch by the normalized action name. Each branch resolves an id, builds a link,
    /// opens it, brings the window to the front and returns a fresh snapshot. Any other name
    /// reaches the final failure.
    /// </summary>
    public async Task<ConnectorActionResult> RunQuickActionAsync(CallProtocolQuickActionRequest request)
    {
        if (!TryResolveSession(request.SessionId, out var session, out var missingSessionError))
        {
            return missingSessionError;
        }

        // The action is trimmed and lowercased, so " Portal-Contact " matches "portal-contact". A
        // null action becomes empty and matches no branch.
        var normalizedAction = request.Action?.Trim().ToLowerInvariant() ?? string.Empty;

        if (normalizedAction == "portal-contact")
        {
            var contactId = ResolveContactIdFromSession(session);
            if (string.IsNullOrWhiteSpace(contactId))
            {
                return ConnectorActionResult.Fail("Für den Portal-Kontakt konnte noch keine Kontakt-ID aufgelöst werden.");
            }

            // The tenant identifier and the base URL each come from their own settings read.
            var tenantIdentifier = (await _settingsStore.GetAsync(_shutdownTokenSource.Token)).TenantIdentifier;
            var deepLink = UrlBuilderHelper.BuildPortalContactDeepLink((await _settingsStore.GetAsync(_shutdownTokenSource.Token)).PortalBaseUrl, contactId, tenantIdentifier);
            // A blank link from the builder is reported as a missing portal base URL.
            if (string.IsNullOrWhiteSpace(deepLink))
            {
                return ConnectorActionResult.Fail("Die Portal-Basis-URL fehlt für den gewünschten Datensatz.");
            }

            // The browser is opened before the window is refreshed; the snapshot is taken last so
            // it reflects the session at return.
            _processLauncher.OpenUrl(deepLink);
            EnsureWindow(session, bringToFront: true);
            return ConnectorActionResult.Ok("Portal-Kontakt wurde geöffnet.", ToSnapshot(session));
        }

        if (normalizedAction == "portal-company")
        {
            var (contactExternalId, companyExternalId) = ResolvePortalTargetIds(session);
            // When no company external id is known and session.ContactId parses as a Guid, that
            // Guid is used as the company id in its standard hyphenated ToString form. Otherwise
            // the external id, which may be blank, is kept.
            var companyId = string.IsNullOrWhiteSpace(companyExternalId) && Guid.TryParse(session.ContactId, out var guessedCompanyId)
                ? guessedCompanyId.ToString()
                : companyExternalId;

            if (string.IsNullOrWhiteSpace(companyId))
            {
                return ConnectorActionResult.Fail("Für den Portal-Account ist noch keine Portal-ID verfügbar.");
            }

            var settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
            var deepLink = UrlBuilderHelper.BuildPortalAccountDeepLink(settings.PortalBaseUrl, companyId);
            if (string.IsNullOrWhiteSpace(deepLink))
            {
                return ConnectorActionResult.Fail("Die Portal-Basis-URL fehlt für den gewünschten Datensatz.");
            }

            _processLauncher.OpenUrl(deepLink);
            EnsureWindow(session, bringToFront: true);
            return ConnectorActionResult.Ok("Portal-Account wurde geöffnet.", ToSnapshot(session));
        }

        if (normalizedAction == "portal-sso-contact" || normalizedAction == "portal-sso-company")
        {
            var settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
            // The stored ApiKey serves as the bearer token. A blank key fails before any link is
            // built.
            var bearerToken = settings.ApiKey;

            if (string.IsNullOrWhiteSpace(bearerToken))
            {
                return ConnectorActionResult.Fail("Für den Portal-SSO-Link ist keine Anmeldung in LormeVio CRM verfügbar.");
            }

            string? deepLink;

            if (normalizedAction == "portal-sso-contact")
            {
                var contactId = ResolveContactIdFromSession(session);
                if (string.IsNullOrWhiteSpace(contactId))
                {
                    return ConnectorActionResult.Fail("Für den Portal-Kontakt konnte noch keine Kontakt-ID aufgelöst werden.");
                }

                deepLink = UrlBuilderHelper.BuildPortalContactDeepLink(settings.PortalBaseUrl, contactId, settings.TenantIdentifier);
            }
            else
            {
                // The SSO company path uses ResolvePortalCompanyId, while the plain portal-company
                // branch uses ResolvePortalTargetIds with the Guid fallback.
                var companyId = ResolvePortalCompanyId(session);
                if (string.IsNullOrWhiteSpace(companyId))
                {
                    return ConnectorActionResult.Fail("Für den Portal-Account ist noch keine Portal-ID verfügbar.");
                }

                deepLink = UrlBuilderHelper.BuildPortalAccountDeepLink(settings.PortalBaseUrl, companyId);
            }

            if (string.IsNullOrWhiteSpace(deepLink))
            {
                return ConnectorActionResult.Fail("Für diesen Datensatz konnte kein Portal-Link gebildet werden.");
            }

            // The plain deep link is exchanged for a launch URL that carries the sign-in, using
            // the tenant and the bearer token.
            var ssoResult = await _portalSsoLinkResolver.ResolveExchangeUrlAsync(
                settings.PortalBaseUrl,
                bearerToken,
                settings.TenantIdentifier,
                deepLink,
                _shutdownTokenSource.Token);

            // A failed exchange is returned unchanged. A successful result with a blank LaunchUrl
            // is also returned as it is, and nothing is opened.
            if (!ssoResult.Success || string.IsNullOrWhiteSpace(ssoResult.LaunchUrl))
            {
                return ssoResult;
            }

            _processLauncher.OpenUrl(ssoResult.LaunchUrl);
            EnsureWindow(session, bringToFront: true);
            return ConnectorActionResult.Ok(normalizedAction == "portal-sso-contact"
                ? "Portal mit LormeVio-Anmeldung wurde am Kontakt geöffnet."
                : "Portal mit LormeVio-Anmeldung wurde am Account geöffnet.", ToSnapshot(session));
        }

        if (normalizedAction == "caller-profile")
        {
            // CanOpenCallerProfile decides whether there is enough data on the session to show
            // details.
            if (!CanOpenCallerProfile(session))
            {
                return ConnectorActionResult.Fail("Für diesen Anruf sind noch keine Details hinterlegt.");
            }

            // The caller profile is passed to the launcher as JSON built from the session, not as
            // a URL.
            _processLauncher.OpenCallerProfile(BuildCallerProfileJson(session));
            EnsureWindow(session, bringToFront: true);
            return ConnectorActionResult.Ok("Das System-Details-Fenster wurde geöffnet.", ToSnapshot(session));
        }

        if (normalizedAction == "act-contact")
        {
            var settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
            string contactId;

            // The same id chain as the ACT! Web history path is used here. In this branch the
            // phone lookup is not wrapped in a try/catch, so its exceptions reach the caller.
            if (!string.IsNullOrWhiteSpace(session.ActWebEntityId))
            {
                contactId = session.ActWebEntityId;
            }
            else
            {
                contactId = await TryResolveActWebIdFromLocalPoolAsync(session, _shutdownTokenSource.Token) ?? string.Empty;

                if (string.IsNullOrWhiteSpace(contactId) && !string.IsNullOrWhiteSpace(session.PhoneNumber))
                {
                    var lookupResult = await _actWebApiDirectoryClient.SearchContactsByPhoneAsync(session.PhoneNumber, _shutdownTokenSource.Token);
                    if (lookupResult.Success && lookupResult.Items.Count > 0)
                        contactId = lookupResult.Items.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.ExternalId))?.ExternalId ?? string.Empty;
                }
            }

            if (string.IsNullOrWhiteSpace(contactId))
            {
                return ConnectorActionResult.Fail("Für den ACT! Web-Kontakt ist noch keine Web-ID verfügbar.");
            }

            // A blank contactId was already rejected above, so the fallback website link is used
            // only when the contact link builder returns null, for example for an unusable base
            // URL.
            var deepLink = UrlBuilderHelper.BuildActWebContactDeepLink(settings.ActWebApiBaseUrl, contactId)
                ?? UrlBuilderHelper.BuildActWebFallbackWebsiteDeepLink(settings.ActWebApiBaseUrl);
            if (string.IsNullOrWhiteSpace(deepLink))
            {
                return ConnectorActionResult.Fail("Die ACT! Web-Basis-URL fehlt für den gewünschten Datensatz.");
            }

            _processLauncher.OpenUrl(deepLink);
            EnsureWindow(session, bringToFront: true);
            return ConnectorActionResult.Ok("ACT! Web-Kontakt wurde geöffnet.", ToSnapshot(session));
        }

        if (normalizedAction == "act-company")
        {
            var settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
            var companyId = string.Empty;

            // The account id is the ACT! Web entity id, else session.ContactId, else empty. An
            // empty id still goes to the builder, and a blank link is reported as a missing id.
            if (!string.IsNullOrWhiteSpace(session.ActWebEntityId))
            {
                companyId = session.ActWebEntityId;
            }
            else if (!string.IsNullOrWhiteSpace(session.ContactId))
            {
                companyId = session.ContactId!;
            }

            var deepLink = UrlBuilderHelper.BuildActWebCompanyDeepLink(settings.ActWebApiBaseUrl, companyId);
            if (string.IsNullOrWhiteSpace(deepLink))
            {
                return ConnectorActionResult.Fail("Für den ACT! Web-Account ist noch keine Portal-ID verfügbar.");
            }

            _processLauncher.OpenUrl(deepLink);
            EnsureWindow(session, bringToFront: true);
            return ConnectorActionResult.Ok("ACT! Web-Account wurde geöffnet.", ToSnapshot(session));
        }

        return ConnectorActionResult.Fail("Die gewünschte Aktion ist noch nicht verfügbar.");
    }

    /// <summary>
    /// Builds the AI summary from the transcript already at hand (the create-summary action); the
    /// transcription itself is started by StartTranscriptionAsync.
    /// </summary>
    public async Task<CallProtocolTranscriptionStatusSnapshot> CreateSummaryAsync(CallProtocolTranscriptionRequest request)
    {
        // A missing session yields a transcription snapshot built from the requested id and the
        // error message, because this method returns snapshots and not action results.
        if (!TryResolveSession(request.SessionId, out var session, out var missingSessionError))
            return BuildMissingTranscriptionSnapshot(request.SessionId, missingSessionError.Message);

        var settings = await _settingsStore.GetAsync(_shutdownTokenSource.Token);
        var compliance = await _complianceResolver.GetResolvedSettingsAsync(settings, _shutdownTokenSource.Token);
        // Either the global consent setting or the consent recorded on this session is enough to
        // continue.
        if (!settings.RecordingConsentConfirmed && !session.ConsentGranted)
            return BuildFailedTranscriptionSnapshot(session, "Für diesen Anruf wurde noch keine Zustimmung zur Aufzeichnung erteilt. Bitte „Zustimmung erteilt“ bestätigen.");
        // Compliance blocks the summary only when it is enforced and AI transcription is not
        // allowed.
        if (compliance.Enforced && !compliance.AllowAiTranscription)
            return BuildFailedTranscriptionSnapshot(session, "Die Portal-Compliance erlaubt für diesen Tenant keine AI-Transkription.");

        CallProtocolTranscriptionJobState? existingState;
        // The current job state is read under the gate because other calls replace entries in
        // _transcriptionStates.
        lock (_transcriptionStateGate) _transcriptionStates.TryGetValue(session.SessionId, out existingState);
        // While a job for this session is running, its current status is returned and no second
        // summary is started.
        if (string.Equals(existingState?.Status, TranscriptionStatusRunning, StringComparison.OrdinalIgnoreCase))
            return BuildTranscriptionStatusSnapshot(session, existingState);

        // The transcript is taken in this order: the corrected text from the job state, then the
        // raw job transcript, then the session's protocol text, then the session's transcript.
        var transcript = ResolvePreferredValue(existingState?.CorrectedText, existingState?.TranscriptText, session.ProtocolText, session.TranscriptText);
        if (string.IsNullOrWhiteSpace(transcript))
            return BuildFailedTranscriptionSnapshot(session, "Bitte zuerst die Transkription starten oder ein vorhandenes Transkript laden.");

        // The running state carries the existing texts forward so they stay visible during the
        // run. StartedAt keeps the earlier job's start if there is one, otherwise the current
        // time.
        var runningState = new CallProtocolTranscriptionJobState { Status = TranscriptionStatusRunning, Message = "KI-Zusammenfassung wird erstellt ...", TranscriptText = existingState?.TranscriptText ?? session.TranscriptText, CorrectedText = existingState?.CorrectedText ?? session.ProtocolText, SummaryText = existingState?.SummaryText ?? session.SummaryText, StartedAt = existingState?.StartedAt ?? DateTimeOffset.Now, CompletedAt = null };
        // The running state is stored before the service call is awaited, so a repeat call in the
        // meantime hits the running check above.
        SetTranscriptionState(session.SessionId, runningState);
        EnsureWindow(session, bringToFront: true);
        var result = await _mistralAudioProcessingService.CreateSummaryAsync(BuildRecordingUploadRequest(session), transcript, _shutdownTokenSource.Token, true);
        if (!result.Success)
        {
            // The `with` copy keeps all texts and only marks the job failed with the service
            // message and a completion time. The session's SummaryText is left unchanged.
            var failedState = runningState with { Status = TranscriptionStatusFailed, Message = result.Message, CompletedAt = DateTimeOffset.Now };
            SetTranscriptionState(session.SessionId, failedState);
            return BuildTranscriptionStatusSnapshot(session, failedState);
        }
        // On success the summary goes both into the stored state and onto the session, and the
        // window is refreshed again to show it.
        var completedState = runningState with { Status = TranscriptionStatusCompleted, Message = result.Message, SummaryText = result.OutputText, CompletedAt = DateTimeOffset.Now };
        SetTranscriptionState(session.SessionId, completedState);
        session.SummaryText = result.OutputText;
        EnsureWindow(session, bringToFront: true);
        return BuildTranscriptionStatusSnapshot(session, completedState);
    }
}
