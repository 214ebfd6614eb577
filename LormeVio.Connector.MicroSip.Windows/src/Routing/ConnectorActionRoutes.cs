using LormeVio.Connector.MicroSip.Windows.HostedServices;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;

namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// Holds no state, so every handler depends only on the services injected for its own request.
/// </summary>
public static class ConnectorActionRoutes
{
    /// <summary>
    /// Minimal API binding rules apply to every handler below: complex request types come from the
    /// JSON body, plain string parameters such as kind, file, dir and newName come from the query
    /// string because no route template names them, services come from dependency injection, and
    /// CancellationToken is the token for the aborted request. All paths are relative to the
    /// group's prefix, and the same builder is returned so the caller can chain further calls.
    /// </summary>
    public static RouteGroupBuilder MapConnectorActionRoutes(this RouteGroupBuilder api)
    {
        // Sets the pattern for most routes that follow: the handler awaits one administration
        // method and passes the result object through Results.Ok, so a failed connection test
        // still answers HTTP 200 and the client has to read the result's own success flag.
        api.MapPost("/actions/test-portal", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.TestPortalConnectionAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Calls the same service method as /actions/test-act-sdk, so for the same stored
        // configuration both endpoints return the same result object.
        api.MapPost("/actions/test-act-framework", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.TestActFrameworkConnectionAsync(cancellationToken);
            return Results.Ok(result);
        });

        // ACT SDK: gleicher Test-Pfad wie das Plugin-Framework, eigener Endpoint fuer den Settings-Tab.
        api.MapPost("/actions/test-act-sdk", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.TestActFrameworkConnectionAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Takes no request body and works on what the service already holds, unlike
        // /actions/test-directory-source-single, which receives the source to probe in the request
        // body.
        api.MapPost("/actions/test-directory-source", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.TestSelectedDirectoryConnectionAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Test einer einzelnen, UNGESPEICHERTEN Datenquelle — UI-Kopie (Editor-Modal).
        api.MapPost("/actions/test-directory-source-single", async (DirectorySourceProbeRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // The probe request is passed through as it is, so the handler neither validates it
            // nor stores it.
            var result = await administrationService.TestDirectorySourceConnectionAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        // Settings: Test der ungespeicherten ACT Web API Felder.
        api.MapPost("/actions/test-act-web-settings", async (ActWebApiSettingsUpdateRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // The unsaved fields go straight to the service, and nothing in this handler writes
            // them to the settings store.
            var result = await administrationService.TestActWebSettingsAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        // Settings: Verlaufsarten-Dropdown (kein Speichern noetig).
        api.MapPost("/actions/load-act-history-types", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Declared as POST although it only loads data, so the client must send a POST for the
            // dropdown to fill.
            var result = await administrationService.LoadActHistoryTypesAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/test-mistral", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.TestMistralConnectionAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Plugin installation runs inside the HTTP request, so the response arrives only when the
        // service call has finished.
        api.MapPost("/actions/install-act-plugin", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.InstallActPluginAsync(cancellationToken);
            return Results.Ok(result);
        });

        // The ACT SDK contact, contact-list and company-list routes call the framework-specific
        // methods, while the "selected" routes below call the methods named for the selected
        // source.
        api.MapPost("/actions/load-act-sdk-contacts", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.LoadActFrameworkContactsAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/load-selected-contacts", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.LoadSelectedContactsAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/load-act-sdk-contact-list", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.LoadActFrameworkContactListAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/load-act-sdk-company-list", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.LoadActFrameworkCompanyListAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/load-selected-contact-list", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.LoadSelectedContactListAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/load-selected-company-list", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.LoadSelectedCompanyListAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/start-microsip", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.StartMicroSipAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Unlike its neighbours, this route asks for the concrete MicroSipInstallerService and not
        // the administration interface, so that class has to be registered in dependency injection
        // under its own type for the parameter to be resolved as a service.
        api.MapPost("/actions/install-microsip", async (MicroSipInstallerService installerService, CancellationToken cancellationToken) =>
        {
            var result = await installerService.InstallPortableAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Restart is its own service method and is not built here from separate stop and start
        // calls, so any ordering between the two steps lives in the service.
        api.MapPost("/actions/restart-microsip", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.RestartMicroSipAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/start-act", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.StartActAsync(cancellationToken);
            return Results.Ok(result);
        });

        // ACT-Systeminformation und MicroSip-Systempfad-Ermittlung.
        api.MapPost("/actions/act-system-info", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Only relays the service's result; the system information is not cached here, so each
            // call queries again.
            var result = await administrationService.GetActSystemInfoAsync(cancellationToken);
            return Results.Ok(result);
        });
        api.MapPost("/actions/resolve-microsip-system-path", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.ResolveMicroSipSystemPathAsync(cancellationToken);
            return Results.Ok(result);
        });

        // MicroSip-Installationen scannen und konsolidieren.
        api.MapGet("/microsip/installations", async (IMicroSipConfigurationService microSipConfigurationService, CancellationToken cancellationToken) =>
        {
            // The array is wrapped in an anonymous object, so the JSON shape is {"installations":
            // [...]} and not a bare array; clients must read the named property.
            var installations = await microSipConfigurationService.ScanInstallationsAsync(cancellationToken);
            return Results.Ok(new { installations });
        });
        api.MapPost("/actions/microsip/consolidate", async (IMicroSipConfigurationService microSipConfigurationService, CancellationToken cancellationToken) =>
        {
            // Consolidation is a separate POST from the scan above, so a client can show the scan
            // first and consolidate only on request.
            var result = await microSipConfigurationService.ConsolidateInstallationsAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/check-update", async (IBridgeUpdateService updateService, CancellationToken cancellationToken) =>
        {
            // The bridge's own update uses IBridgeUpdateService, while the MicroSip update routes
            // below use IMicroSipUpdateService; the two update flows share no code in this file.
            var result = await updateService.CheckForUpdateAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/install-update", async (IBridgeUpdateService updateService, CancellationToken cancellationToken) =>
        {
            // Download and launch run inside one request, so the response only reports what the
            // service returned once the launch step finished.
            var result = await updateService.DownloadAndLaunchUpdateAsync(cancellationToken);
            return Results.Ok(result);
        });

        // MicroSip-Update pruefen und installieren.
        api.MapPost("/actions/check-microsip-update", async (IMicroSipUpdateService microSipUpdateService, CancellationToken cancellationToken) =>
        {
            var result = await microSipUpdateService.CheckForUpdateAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/install-microsip-update", async (IMicroSipUpdateService microSipUpdateService, CancellationToken cancellationToken) =>
        {
            // Download and apply run in one call; unlike the bridge update there is no separate
            // launch step.
            var result = await microSipUpdateService.DownloadAndApplyAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Feedback/Bug-Report weiterleiten.
        api.MapPost("/feedback", async (FeedbackSubmissionRequest request, IFeedbackSubmissionService feedbackService, CancellationToken cancellationToken) =>
        {
            // The feedback request from the body is handed on unchanged, together with the
            // request's cancellation token.
            var result = await feedbackService.SubmitAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/configure-microsip", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Writes the configuration only; the route below calls a separate service method that
            // also restarts MicroSip.
            var result = await administrationService.ApplyMicroSipConfigurationAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/configure-and-restart-microsip", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.ApplyMicroSipConfigurationAndRestartAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/import-microsip-profiles", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.ImportMicroSipProfilesAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/import-snom-settings", async (SnomSettingsImportRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // A missing Xml property is replaced with an empty string, so the import service never
            // receives null and handles an empty document itself.
            var result = await administrationService.ImportSnomSettingsAsync(request.Xml ?? string.Empty, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/test-dial", async (TestDialRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Shares TestDialRequest and DialAsync with /actions/dial, so the test route and the
            // real route behave the same for the same body.
            var result = await administrationService.DialAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/dial", async (TestDialRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.DialAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/open-act-contact", async (ActPluginNavigationRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.OpenActContactAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/act-local/search-open", async (ContactPhoneSearchRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Only the phone number is taken from the search request; any other properties of
            // ContactPhoneSearchRequest are ignored by this route.
            var result = await administrationService.SearchActLocalAndOpenAsync(request.PhoneNumber, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/load-contact-history", async (BridgeContactHistoryRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // The history request is forwarded as a whole, so any filtering by contact happens in
            // the service.
            var result = await administrationService.LoadBridgeContactHistoryAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/publish-sample-event", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.PublishSampleEventAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/forward-recordings", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Takes no body, so forwarding covers whatever the service counts as pending at the
            // time of the call.
            var result = await administrationService.ForwardPendingRecordingsAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/change-recording-state", async (RecordingStateChangeRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Recording state changes and history queue completion each take their own request
            // type and map to separate service methods.
            var result = await administrationService.ChangeRecordingStateAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/change-history-queue-state", async (ActHistoryQueueCompletionRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.SetActHistoryQueueCompletionAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/clear-recording-queue", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // The recording queue and the ACT history queue are cleared by two separate routes,
            // and clearing one leaves the other untouched.
            var result = await administrationService.ClearRecordingQueueAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/clear-history-queue", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.ClearActHistoryQueueAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/test-ring-signal", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.TestRingSignalAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/test-consent-prompt", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.TestConsentPromptAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Baut das Virtual-Audio-Adapter-Paket.
        api.MapPost("/actions/build-virtual-audio-adapter", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Package building and installation are separate calls, so installing uses whatever
            // the install request and the service point to.
            var result = await administrationService.BuildVirtualAudioAdapterPackageAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Virtual-Audio-Adapter installieren bzw. deinstallieren.
        api.MapPost("/actions/install-virtual-audio-adapter", async (VirtualAudioAdapterInstallRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Install takes a request body and uninstall below takes none, so uninstalling needs
            // no further parameters from the client.
            var result = await administrationService.InstallVirtualAudioAdapterAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/uninstall-virtual-audio-adapter", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.UninstallVirtualAudioAdapterAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/preview-recording-ai", async (RecordingAiPreviewRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // The preview request passes through unchanged, and nothing in this handler stores the
            // preview.
            var result = await administrationService.PreviewRecordingAiAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/delete-recording", async (DeleteRecordingRequest request, IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // The delete request passes through as it is, and no path check happens in this
            // handler.
            var result = await administrationService.DeleteRecordingAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/test-client-info", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.ProbePortalClientInfoAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/sync-contacts", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            var result = await administrationService.SyncContactsAsync(cancellationToken);
            return Results.Ok(result);
        });

        // The profile resolver is injected per request and handed to the service as an argument,
        // so the administration service needs no reference to it of its own.
        api.MapPost("/actions/sync-contact-profiles", async (
            IConnectorAdministrationService administrationService,
            IContactSourceProfileResolver resolver,
            CancellationToken cancellationToken) =>
        {
            var result = await administrationService.SyncContactSourceProfilesAsync(resolver, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/sync-local-contacts", async (IConnectorAdministrationService administrationService, CancellationToken cancellationToken) =>
        {
            // Local contact sync is a separate method from the general sync route above.
            var result = await administrationService.SyncLocalContactsAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Anrufprotokoll — Dev/Test: fuegt eine simulierte Sitzung hinzu.
        api.MapPost("/call-protocol/actions/simulate-session", async (CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            // The service call returns no result, so the success message is built here and is the
            // same on every call that completes.
            await callProtocolWindowService.AddSimulatedSessionAsync(cancellationToken);
            return Results.Ok(new { success = true, message = "Testsession hinzugefügt." });
        });

        // Anrufprotokoll — Follow-up aus dem Workspace anlegen.
        api.MapPost("/call-protocol/actions/follow-up", async (CallProtocolFollowUpRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            // The workspace routes inject the concrete CallProtocolWindowService, so that class
            // has to be registered in dependency injection as itself.
            var result = await callProtocolWindowService.CreateFollowUpFromWorkspaceAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        // Bridge-Nutzungsbedingungen akzeptieren
        api.MapPost("/actions/accept-terms", async (ITermsAcceptanceService termsService, CancellationToken cancellationToken) =>
        {
            // No body is needed; the acceptance is submitted by the service using only the
            // cancellation token.
            var result = await termsService.SubmitAcceptanceAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Anrufprotokoll-Workspace-Aktionen.
        api.MapPost("/call-protocol/actions/set-captured", async (CallProtocolSetCapturedRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            // The request is unpacked into its SessionId and Captured values and not passed whole,
            // unlike the other workspace routes.
            var result = await callProtocolWindowService.SetSessionCapturedAsync(request.SessionId, request.Captured, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/call-protocol/actions/update-text", async (CallProtocolUpdateTextRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            var result = await callProtocolWindowService.UpdateSessionTextsAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/call-protocol/actions/history", async (CallProtocolHistoryRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            var result = await callProtocolWindowService.CreateHistoryFromWorkspaceAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/call-protocol/actions/open-record", async (CallProtocolOpenRecordRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            var result = await callProtocolWindowService.OpenRecordFromWorkspaceAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/call-protocol/actions/grant-consent", async (CallProtocolQuickActionRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            var result = await callProtocolWindowService.GrantSessionConsentAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/call-protocol/actions/start-transcription", async (CallProtocolTranscriptionRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            // CallProtocolTranscriptionRequest is shared by the transcription, smoothing and
            // summary routes, so a change to that type affects all three.
            var result = await callProtocolWindowService.StartTranscriptionFromWorkspaceAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        // Nachgelagertes (post-call) Glaetten des Transkripts.
        api.MapPost("/call-protocol/actions/smooth-transcript", async (CallProtocolTranscriptionRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            var result = await callProtocolWindowService.SmoothTranscriptFromWorkspaceAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        // Anrufzusammenfassung aus dem Workspace erstellen.
        api.MapPost("/call-protocol/actions/create-summary", async (CallProtocolTranscriptionRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            var result = await callProtocolWindowService.CreateSummaryFromWorkspaceAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        // Anrufnotiz bzw. Wiedervorlage aus dem Transkript anlegen.
        api.MapPost("/call-protocol/actions/transcript-history", async (CallProtocolQuickActionRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            // CallProtocolQuickActionRequest is shared with grant-consent and
            // transcript-follow-up; the route alone decides which service method runs.
            var result = await callProtocolWindowService.CreateTranscriptHistoryFromWorkspaceAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/call-protocol/actions/transcript-follow-up", async (CallProtocolQuickActionRequest request, CallProtocolWindowService callProtocolWindowService, CancellationToken cancellationToken) =>
        {
            var result = await callProtocolWindowService.CreateTranscriptFollowUpFromWorkspaceAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        // ACT Web API Verzeichnis-Abruf (Kontakte/Firmen)
        api.MapPost("/actions/load-act-web-contact-list", async (
            IActWebApiDirectoryClient actWebApiDirectoryClient,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            // Settings are read on each call, so a changed sync query or item limit applies to the
            // next request without a restart.
            var settings = await settingsStore.GetAsync(cancellationToken);
            // The query and the item limit come only from stored settings and not from the
            // request; "act-web" is the key passed to ResolveContactSyncMaxItems for this source.
            var result = await actWebApiDirectoryClient.FetchDetailedContactListAsync(
                new ContactDirectoryFetchRequest
                {
                    Query = settings.ContactSyncQuery,
                    Take = settings.ResolveContactSyncMaxItems("act-web")
                }, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/load-act-web-company-list", async (
            IActWebApiDirectoryClient actWebApiDirectoryClient,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            // Builds the same fetch request as the contact-list route above and differs only in
            // asking for companies.
            var result = await actWebApiDirectoryClient.FetchDetailedCompanyListAsync(
                new ContactDirectoryFetchRequest
                {
                    Query = settings.ContactSyncQuery,
                    Take = settings.ResolveContactSyncMaxItems("act-web")
                }, cancellationToken);
            return Results.Ok(result);
        });

        // Google OAuth: Autorisierung + Kontaktabruf.
        api.MapPost("/actions/google-auth", async (
            GoogleContactsOAuthService googleService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            // Authorization needs both the client ID and the client secret; if either is null,
            // empty or whitespace the route returns a failed action result without calling Google.
            if (string.IsNullOrWhiteSpace(settings.GoogleOAuthClientId) || string.IsNullOrWhiteSpace(settings.GoogleOAuthClientSecret))
            {
                return Results.Ok(ConnectorActionResult.Fail("Google OAuth Client-ID und Secret müssen in den Einstellungen konfiguriert sein."));
            }
            // The OAuth flow runs inside this request, so the response comes back only once
            // AuthorizeAsync returns.
            var result = await googleService.AuthorizeAsync(settings.GoogleOAuthClientId, settings.GoogleOAuthClientSecret, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/google-fetch-contacts", async (
            GoogleContactsOAuthService googleService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            // Only the client ID is checked here; the secret is passed on as stored. The failure
            // is a ContactDirectoryFetchResult, so the client gets the same result type as on
            // success.
            if (string.IsNullOrWhiteSpace(settings.GoogleOAuthClientId))
            {
                return Results.Ok(ContactDirectoryFetchResult.Fail("Google OAuth Client-ID nicht konfiguriert."));
            }
            // Passes ContactSyncMaxItems directly instead of going through
            // ResolveContactSyncMaxItems as the ACT Web routes do.
            var result = await googleService.FetchContactsAsync(settings.GoogleOAuthClientId, settings.GoogleOAuthClientSecret, settings.ContactSyncMaxItems, cancellationToken);
            return Results.Ok(result);
        });

        // Microsoft OAuth: Autorisierung + Kontaktabruf.
        api.MapPost("/actions/microsoft-auth", async (
            MicrosoftContactsOAuthService microsoftService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            // Microsoft authorization needs only a client ID; no secret is read or passed.
            if (string.IsNullOrWhiteSpace(settings.MicrosoftOAuthClientId))
            {
                return Results.Ok(ConnectorActionResult.Fail("Microsoft OAuth Client-ID muss in den Einstellungen konfiguriert sein."));
            }
            var result = await microsoftService.AuthorizeAsync(settings.MicrosoftOAuthClientId, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/microsoft-fetch-contacts", async (
            MicrosoftContactsOAuthService microsoftService,
            IConnectorSettingsStore settingsStore,
            CancellationToken cancellationToken) =>
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(settings.MicrosoftOAuthClientId))
            {
                // As with Google, the failure uses ContactDirectoryFetchResult so the fetch route
                // always answers with the directory result type.
                return Results.Ok(ContactDirectoryFetchResult.Fail("Microsoft OAuth Client-ID nicht konfiguriert."));
            }
            var result = await microsoftService.FetchContactsAsync(settings.MicrosoftOAuthClientId, settings.ContactSyncMaxItems, cancellationToken);
            return Results.Ok(result);
        });

        // KI-Angebotsgenerierung
        api.MapPost("/actions/generate-offer", GenerateOfferAsync);

        // Meeting-Recorder: Status, Aufnahme-Steuerung, Transkript
        api.MapGet("/meeting/status", (MeetingRecorderService recorder) =>
        {
            return Results.Ok(recorder.GetStatus());
        });

        api.MapGet("/meeting/devices", (MeetingRecorderService recorder) =>
        {
            return Results.Ok(recorder.GetAudioDevices());
        });

        api.MapGet("/meeting/transcript", (MeetingRecorderService recorder) =>
        {
            // Wraps the recorder's Transcript property as {"entries": ...}, so the client reads
            // the entries property.
            return Results.Ok(new { entries = recorder.Transcript });
        });

        api.MapPost("/actions/meeting-start", async (MeetingStartRequest request, MeetingRecorderService recorder, CancellationToken cancellationToken) =>
        {
            // The loopback and microphone device IDs come from the body and go to the recorder
            // unchanged; any check on them is left to StartAsync.
            var result = await recorder.StartAsync(request.LoopbackDeviceId, request.MicrophoneDeviceId, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/meeting-stop", async (MeetingRecorderService recorder) =>
        {
            // StopAsync takes no token, so a client that disconnects does not cancel stopping the
            // recording.
            var result = await recorder.StopAsync();
            return Results.Ok(result);
        });

        api.MapGet("/meeting/recordings", (MeetingRecorderService recorder) =>
        {
            // Wraps the session list as {"recordings": ...}; the delete-all route below goes over
            // the same list.
            return Results.Ok(new { recordings = recorder.GetRecordingSessions() });
        });

        // --- Screenshot & Screen-Recording ---

        api.MapGet("/screen/targets", (ScreenCaptureService screen) =>
        {
            // The screen listing routes wrap their arrays in named properties (targets, captures),
            // while status is returned as the service's object.
            return Results.Ok(new { targets = screen.GetTargets() });
        });

        api.MapGet("/screen/status", (ScreenCaptureService screen) =>
        {
            return Results.Ok(screen.GetStatus());
        });

        api.MapGet("/screen/captures", (ScreenCaptureService screen) =>
        {
            return Results.Ok(new { captures = screen.GetCaptures() });
        });

        api.MapPost("/actions/screenshot", (ScreenshotRequest request, ScreenCaptureService screen) =>
        {
            // Screenshots and screen recordings share ScreenshotRequest, so the same body format
            // selects the target for both.
            var result = screen.CaptureScreenshot(request);
            return Results.Ok(result);
        });

        api.MapPost("/actions/screen-annotate-save", (AnnotatedImageRequest request, ScreenCaptureService screen) =>
        {
            // Only ImageBase64 is taken from the request; decoding and choosing the file name
            // happen in SaveAnnotatedImage.
            return Results.Ok(screen.SaveAnnotatedImage(request.ImageBase64));
        });

        api.MapPost("/actions/screen-record-start", (ScreenshotRequest request, ScreenCaptureService screen) =>
        {
            var result = screen.StartRecording(request);
            return Results.Ok(result);
        });

        api.MapPost("/actions/screen-record-stop", (ScreenCaptureService screen) =>
        {
            // Stop takes no parameters, so it acts on whatever recording the service is running at
            // the time.
            var result = screen.StopRecording();
            return Results.Ok(result);
        });

        api.MapPost("/actions/screen-analyze", async (string kind, string file, ScreenCaptureService screen, IMistralAudioProcessingService mistral, IConnectorAiSettingsResolver aiResolver, IConnectorSettingsStore settingsStore, CancellationToken cancellationToken) =>
        {
            // kind and file come from the query string; a null from ResolveCaptureFilePath yields
            // a real 404 here, unlike the 200-with-failure replies elsewhere.
            var filePath = screen.ResolveCaptureFilePath(kind, file);
            if (filePath is null)
                return Results.NotFound(new { success = false, message = "Datei nicht gefunden." });

            // Quota Check: Bild-Analyse kostet 2 Punkte
            var quotaId = $"screen-analyze:{Guid.NewGuid():N}";
            // The quota is checked before settings or file bytes are read, so a refused request
            // does no file I/O and makes no AI call.
            var quota = await aiResolver.CanProcessAsync(quotaId, 120, cancellationToken);
            if (!quota.Allowed)
                return Results.Ok(new { success = false, code = "quota_exceeded", message = "KI-Kontingent erreicht: " + quota.Message });

            var settings = await settingsStore.GetAsync(cancellationToken);
            // The whole capture is loaded into memory and sent as a byte array together with the
            // configured analysis prompt.
            var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
            var result = await mistral.AnalyzeImageAsync(bytes, settings.ScreenshotAnalysisPrompt, cancellationToken);

            // The analysis is saved and the quota registered only on success, so a failed analysis
            // leaves nothing stored and no registered use under this key.
            if (result.Success)
            {
                screen.SaveAnalysis(kind, file, result.OutputText);
                await aiResolver.RegisterProcessedAsync(quotaId, 120, cancellationToken);
            }

            // On failure analysis is null and tokens is 0; on success tokens is 2. The message and
            // metadata are returned in both cases.
            return Results.Ok(new { success = result.Success, message = result.Message, analysis = result.Success ? result.OutputText : null, metadata = result.Metadata, tokens = result.Success ? 2 : 0 });
        });

        api.MapPost("/actions/screen-region-capture", async (IScreenRegionCaptureTrigger trigger, CancellationToken cancellationToken) =>
        {
            // Returns only whether the region capture was started, as {"launched": true|false},
            // and not the capture itself.
            var launched = await trigger.TriggerRegionCaptureAsync(cancellationToken);
            return Results.Ok(new { launched });
        });

        api.MapPost("/actions/screen-delete", (string kind, string file, ScreenCaptureService screen) =>
        {
            // Wraps DeleteCapture's return value as {"deleted": ...}, while rename below returns
            // the service's result object unwrapped.
            return Results.Ok(new { deleted = screen.DeleteCapture(kind, file) });
        });

        api.MapPost("/actions/screen-rename", (string kind, string file, string newName, ScreenCaptureService screen) =>
        {
            return Results.Ok(screen.RenameCapture(kind, file, newName));
        });

        api.MapPost("/actions/screen-cleanup-run", async (ScreenCaptureService screen, IConnectorSettingsStore settingsStore, CancellationToken cancellationToken) =>
        {
            var settings = await settingsStore.GetAsync(cancellationToken);
            // Retention cleanup receives the settings read just before, so the current values
            // apply to each run.
            return Results.Ok(screen.RunRetentionCleanup(settings));
        });

        api.MapPost("/actions/screen-upload", async (string kind, string file, ScreenCaptureUploadService uploader, CancellationToken cancellationToken) =>
        {
            // Upload takes the same kind and file query pair as the other capture routes and
            // leaves path resolution to ScreenCaptureUploadService.
            var result = await uploader.UploadAsync(kind, file, cancellationToken);
            return Results.Ok(result);
        });

        api.MapGet("/screen/file", (string kind, string file, ScreenCaptureService screen) =>
        {
            // Uses the same path resolution as screen-analyze, so a file the analysis route can
            // find is also one this route can serve.
            var filePath = screen.ResolveCaptureFilePath(kind, file);
            if (filePath is null)
                return Results.NotFound(new { message = "Datei nicht gefunden." });

            // The content type follows the extension, ignoring case: "clip.MP4" gives video/mp4,
            // ".avi" gives video/x-msvideo, ".png" gives image/png, and every other extension,
            // ".gif" included, falls back to image/jpeg.
            var contentType = filePath.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ? "video/mp4"
                : filePath.EndsWith(".avi", StringComparison.OrdinalIgnoreCase) ? "video/x-msvideo"
                : filePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png"
                : "image/jpeg";

            // Range processing lets the client request byte ranges, which browser video players
            // need to seek without downloading the whole file.
            return Results.File(filePath, contentType, enableRangeProcessing: true);
        });

        api.MapGet("/meeting/session-info", (MeetingRecorderService recorder, string dir) =>
        {
            // dir is taken from the query string and handed to the recorder as it is; no
            // IsWithinDirectory check happens here.
            return Results.Ok(recorder.GetSessionInfo(dir));
        });

        api.MapPost("/meeting/session-info", (MeetingSessionInfoRequest request, MeetingRecorderService recorder) =>
        {
            // Null fields in the request become empty strings and a null participant list becomes
            // an empty array, so the stored info never holds null values from this route.
            return Results.Ok(recorder.SaveSessionInfo(request.Dir, new MeetingSessionInfo
            {
                Subject = request.Subject ?? string.Empty,
                CustomerName = request.CustomerName ?? string.Empty,
                CustomerExternalId = request.CustomerExternalId ?? string.Empty,
                Participants = request.Participants ?? Array.Empty<string>()
            }));
        });

        api.MapPost("/meeting/actions/detect-participants", async (MeetingRecorderService recorder, CancellationToken cancellationToken) =>
        {
            var result = await recorder.DetectParticipantsAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/meeting/actions/structure-speakers", async (MeetingRecorderService recorder, CancellationToken cancellationToken) =>
        {
            // Detecting participants and structuring speakers take no body, so both act on state
            // the recorder already holds.
            var result = await recorder.StructureSpeakersAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapGet("/meeting/speaker-text", (MeetingRecorderService recorder, string dir) =>
        {
            // Wraps the speaker text as {"text": ...} for the session named by the dir query
            // parameter.
            return Results.Ok(new { text = recorder.GetSpeakerText(dir) });
        });

        // Dateien einer Session (MP3 + WAV) mit Groesse und Erstelldatum
        api.MapGet("/meeting/recordings/files", (string dir, MeetingRecorderService recorder) =>
        {
            var baseDir = recorder.GetBaseDirectory();
            // GetFullPath resolves ".." segments before the check, so dir="..\\other" becomes a
            // path outside the base and is rejected below.
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, dir));
            // Both a path outside the base directory and a missing directory give the same 404, so
            // the response does not tell the two cases apart.
            if (!IsWithinDirectory(fullPath, baseDir) || !Directory.Exists(fullPath))
                return Results.NotFound("Session nicht gefunden.");

            // Only .mp3 and .wav files in the session directory itself are listed; subdirectories
            // are not searched.
            var files = Directory.GetFiles(fullPath)
                .Where(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f)
                .Select((f, i) => new { n = i + 1, name = Path.GetFileName(f), size = new FileInfo(f).Length / 1024, created = new FileInfo(f).CreationTimeUtc })
                .ToArray();

            return Results.Ok(new { dir, files });
        });

        // Manueller Audio-Datei-Cleanup (Aufbewahrung).
        api.MapPost("/actions/audio-cleanup-run", async (IAudioRetentionCleanupService cleanupService, CancellationToken cancellationToken) =>
        {
            // The manual cleanup calls the same service interface with only a cancellation token;
            // the retention rules come from the service.
            var result = await cleanupService.RunAsync(cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/meeting-transcribe", async (MeetingTranscribeRequest request, MeetingRecorderService recorder, CancellationToken cancellationToken) =>
        {
            // The consent flag is checked before any path work, so a request without
            // ConsentConfirmed never reaches the recorder whatever paths it holds.
            if (!request.ConsentConfirmed)
                return Results.Ok(ConnectorActionResult.Fail("Transkription abgelehnt: Es muss zuvor bestätigt werden, dass alle Beteiligten der Aufzeichnung zugestimmt haben (Consent-Dialog). Falls Sie den Dialog bereits bestätigt haben, lädt Ihr Browser noch eine veraltete App-Oberfläche — bitte die Seite einmal mit Strg+F5 neu laden."));
            string filePath;
            // Dir and File are used only when both are non-blank; if only one of them is given,
            // the FilePath branch below is taken.
            if (!string.IsNullOrWhiteSpace(request.Dir) && !string.IsNullOrWhiteSpace(request.File))
            {
                var baseDir = recorder.GetBaseDirectory();
                // If Dir or File is an absolute path, Path.Combine drops the base directory, and
                // the containment check then rejects the result unless it still lies under the
                // base.
                filePath = Path.GetFullPath(Path.Combine(baseDir, request.Dir, request.File));
                if (!IsWithinDirectory(filePath, baseDir))
                    return Results.Ok(ConnectorActionResult.Fail("Ungültiger Pfad."));
            }
            else
            {
                // A null, empty or whitespace FilePath skips the path checks and reaches
                // TranscribeFileAsync unchanged, so that case is left to the recorder.
                filePath = request.FilePath;
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    var baseDir = recorder.GetBaseDirectory();
                    // FilePath is read as relative to the base directory; an absolute FilePath
                    // replaces the base through Path.Combine and is accepted only if it lies under
                    // the base.
                    filePath = Path.GetFullPath(Path.Combine(baseDir, filePath));
                    if (!IsWithinDirectory(filePath, baseDir))
                        return Results.Ok(ConnectorActionResult.Fail("Ungültiger Pfad."));
                }
            }

            var result = await recorder.TranscribeFileAsync(filePath, cancellationToken);

            return Results.Ok(result);
        });

        api.MapGet("/meeting/audio", (string dir, string file, MeetingRecorderService recorder) =>
        {
            // The dir value must exactly match (ordinal, case-sensitive) the DirectoryName of a
            // session the recorder lists, before any path is built.
            var session = recorder.GetRecordingSessions().FirstOrDefault(s => s.DirectoryName == dir);
            if (session is null)
                return Results.NotFound("Session nicht gefunden.");

            var baseDir = recorder.GetBaseDirectory();
            var fullPath = Path.GetFullPath(Path.Combine(baseDir, dir, file));
            // Leaving the base directory, for example through file="..\\..\\x.wav", yields 403,
            // while a missing file yields 404 below.
            if (!IsWithinDirectory(fullPath, baseDir))
                return Results.StatusCode(StatusCodes.Status403Forbidden);

            if (!System.IO.File.Exists(fullPath))
                return Results.NotFound("Datei nicht gefunden.");

            // The extension is lowercased before the switch, so ".MP3" maps to audio/mpeg;
            // anything that is neither mp3 nor wav is sent as application/octet-stream.
            var ext = Path.GetExtension(fullPath).ToLowerInvariant();
            var contentType = ext switch
            {
                ".mp3" => "audio/mpeg",
                ".wav" => "audio/wav",
                _ => "application/octet-stream"
            };

            return Results.File(fullPath, contentType, enableRangeProcessing: true);
        });

        api.MapPost("/actions/meeting-delete", (MeetingDeleteRequest request, MeetingRecorderService recorder) =>
        {
            // request.Path is handed to DeleteRecording as it is; delete-all below passes session
            // directory names the same way.
            var result = recorder.DeleteRecording(request.Path);
            return Results.Ok(result);
        });

        api.MapPost("/actions/meeting-delete-all", (MeetingRecorderService recorder) =>
        {
            // The session list is read once before the loop, so sessions created during the loop
            // are not deleted.
            var sessions = recorder.GetRecordingSessions();
            var deleted = 0;
            var errors = 0;
            foreach (var s in sessions)
            {
                var result = recorder.DeleteRecording(s.DirectoryName);
                // Each session is counted as a success or a failure, and one failure does not stop
                // the loop.
                if (result.Success) deleted++;
                else errors++;
            }
            // With 5 sessions of which 1 fails, the reply is a failed result "4 gelöscht, 1
            // fehlgeschlagen."; with no sessions, errors stays 0 and the reply is a success "0
            // Aufnahmen gelöscht.".
            return Results.Ok(errors == 0
                ? ConnectorActionResult.Ok($"{deleted} Aufnahmen gelöscht.")
                : ConnectorActionResult.Fail($"{deleted} gelöscht, {errors} fehlgeschlagen."));
        });

        // --- Meeting-Recorder → Portal ---

        api.MapPost("/meeting/actions/send-to-portal", async (MeetingPortalDispatchRequest request, IMeetingPortalDispatcher meetingDispatcher, CancellationToken cancellationToken) =>
        {
            // The dispatch request is forwarded whole to IMeetingPortalDispatcher, and this
            // handler does not touch the recording files.
            var result = await meetingDispatcher.DispatchAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/open-app-window", async (IAppWindowService appWindowService, CancellationToken cancellationToken) =>
        {
            // Asks the window service to show the app window; the route takes no body.
            var result = await appWindowService.ShowAsync(cancellationToken);
            return Results.Ok(result);
        });

        // Opens a URL in the system's default browser.
        api.MapPost("/actions/open-in-browser", (OpenInBrowserRequest request) =>
        {
            // A missing or whitespace URL is rejected before BrowserLauncher is called.
            if (string.IsNullOrWhiteSpace(request.Url))
            {
                return Results.Ok(ConnectorActionResult.Fail("Keine URL angegeben."));
            }
            try
            {
                // The URL is trimmed before launching; a false return becomes a failed result with
                // a fixed message, while a success carries an empty message.
                return Results.Ok(BrowserLauncher.TryOpenUrl(request.Url.Trim())
                    ? ConnectorActionResult.Ok("")
                    : ConnectorActionResult.Fail("URL konnte nicht geöffnet werden: nur http(s)-Adressen, nur unter Windows."));
            }
            catch (Exception ex)
            {
                // Any exception from the launch is caught and its message put into a failed
                // result, so this route answers with 200 even when launching throws.
                return Results.Ok(ConnectorActionResult.Fail($"URL konnte nicht geöffnet werden: {ex.Message}"));
            }
        });

        // Kontaktsuche per Telefonnummer ueber die ACT Web API.
        api.MapPost("/actions/search-contacts-by-phone", async (ContactPhoneSearchRequest request, IActWebApiDirectoryClient actWebApiDirectoryClient, CancellationToken cancellationToken) =>
        {
            // Only the phone number from the request is searched, through the ACT Web API client,
            // not through the local framework client used by act-local/search-open.
            var result = await actWebApiDirectoryClient.SearchContactsByPhoneAsync(request.PhoneNumber, cancellationToken);
            return Results.Ok(result);
        });

        api.MapPost("/actions/create-contact", async (ActWebContactCreateRequest request, IActWebApiDirectoryClient actWebApiDirectoryClient, CancellationToken cancellationToken) =>
        {
            var result = await actWebApiDirectoryClient.CreateContactAsync(request, cancellationToken);
            // Creates the contact through the Web API client; the route below creates it through
            // the local framework client using a different request type.
            return Results.Ok(result);
        });

        // Kontakt im lokalen ACT-Client anlegen.
        api.MapPost("/actions/create-act-local-contact", async (ActLocalContactCreateRequest request, IActFrameworkDirectoryClient actFrameworkDirectoryClient, CancellationToken cancellationToken) =>
        {
            var result = await actFrameworkDirectoryClient.CreateContactAsync(request, cancellationToken);
            return Results.Ok(result);
        });

        return api;
    }

    /// <summary>
    /// Returns true only when fullPath lies strictly under baseDir, compared ordinally and ignoring
    /// case. The caller must pass fullPath already run through Path.GetFullPath so that ".."
    /// segments are resolved.
    /// </summary>
    private static bool IsWithinDirectory(string fullPath, string baseDir)
    {
        var baseFull = Path.GetFullPath(baseDir);
        // A separator is appended unless baseFull already ends in one, so with base "C:\\rec" the
        // prefix is "C:\\rec\\": "C:\\rec\\a.wav" matches, while "C:\\records\\a.wav" does not,
        // and neither does "C:\\rec" itself.
        var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds an offer prompt from one call-protocol session plus the offer settings and returns
    /// the generated text. Failures come back as 200 with a failed ConnectorActionResult, and
    /// success returns {success, offer, metadata}.
    /// </summary>
    private static async Task<IResult> GenerateOfferAsync(
        OfferGenerationRequest request,
        CallProtocolWindowService callProtocolWindowService,
        IMistralAudioProcessingService mistralService,
        IConnectorSettingsStore settingsStore,
        CancellationToken cancellationToken)
    {
        // The session is looked up in a workspace snapshot by SessionId; if no session matches,
        // the route fails without reading settings.
        var workspace = await callProtocolWindowService.GetWorkspaceSnapshotAsync(cancellationToken);
        var session = workspace.Sessions.FirstOrDefault(s => s.SessionId == request.SessionId);
        if (session is null)
            return Results.Ok(ConnectorActionResult.Fail("Session nicht gefunden."));

        var transcript = session.TranscriptText;
        var summary = session.SummaryText;
        // Only one of transcript and summary has to be present; the missing one is replaced by a
        // placeholder text in the prompt.
        if (string.IsNullOrWhiteSpace(transcript) && string.IsNullOrWhiteSpace(summary))
            return Results.Ok(ConnectorActionResult.Fail("Kein Transkript oder Zusammenfassung vorhanden."));

        var settings = await settingsStore.GetAsync(cancellationToken);

        // The request's preset wins, then the configured offer language, then "de", and the value
        // is lowercased: "EN" gives offer-preset-en.txt, and an unknown value such as "it" falls
        // back to offer-preset-de.txt.
        var presetFile = (request.Preset ?? settings.OfferLanguage ?? "de").ToLowerInvariant() switch
        {
            "ch" => "offer-preset-ch.txt",
            "en" => "offer-preset-en.txt",
            "fr" => "offer-preset-fr.txt",
            _ => "offer-preset-de.txt"
        };
        var presetPath = Path.Combine(AppContext.BaseDirectory, "Data", presetFile);
        // The preset file is read from the Data folder next to the application; if it is missing,
        // the product section of the prompt is empty and no error is raised.
        var presetText = File.Exists(presetPath) ? await File.ReadAllTextAsync(presetPath, cancellationToken) : "";

        var sender = "";
        // The sender block is built only when a company name is configured; address, phone and
        // e-mail are included even when they are blank.
        if (!string.IsNullOrWhiteSpace(settings.OfferCompanyName))
        {
            sender = $"Absender-Firma: {settings.OfferCompanyName}\nAdresse: {settings.OfferCompanyAddress}\nTelefon: {settings.OfferCompanyPhone}\nE-Mail: {settings.OfferCompanyEmail}";
        }

        var customProducts = settings.OfferCustomProducts;
        var paymentTerms = settings.OfferPaymentTerms;
        var validityDays = settings.OfferValidityDays;

        var languageNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["de"] = "Deutsch",
            ["en"] = "Englisch",
            ["fr"] = "Franzoesisch",
            ["ch"] = "Deutsch (Schweiz)"
        };
        // The lookup uses the raw, unlowercased value, and the dictionary ignores case, so "EN"
        // still gives "Englisch"; a value not in the table gives "Deutsch", matching the German
        // preset fallback above.
        var languageName = languageNames.GetValueOrDefault(request.Preset ?? settings.OfferLanguage ?? "de", "Deutsch");

        // A configured OfferPrompt replaces the default instruction completely, and the sections
        // appended below are added to either one.
        var basePrompt = !string.IsNullOrWhiteSpace(settings.OfferPrompt)
            ? settings.OfferPrompt
            : "Du bist ein Vertriebsassistent. Erstelle ein professionelles Angebot basierend auf dem Gespraechsprotokoll.";

        // Transcripts longer than 3,000 characters are cut to their first 3,000 and given "...": a
        // 4,500-character transcript becomes 3,003 characters, while a null transcript becomes
        // "(kein Transkript)".
        var transcriptExcerpt = transcript?.Length > 3000
            ? transcript.Substring(0, 3000) + "..."
            : transcript ?? "(kein Transkript)";
        // Customer name and company from the request override the session's values only when
        // non-blank; the company falls back to an empty string when the session has none.
        var customerName = string.IsNullOrWhiteSpace(request.CustomerName) ? session.DisplayName : request.CustomerName;
        var customerCompany = !string.IsNullOrWhiteSpace(request.CustomerCompany) ? request.CustomerCompany : session.CompanyName ?? "";

        // Sections are joined with CRLF line breaks and "###" headings; an empty custom product
        // list becomes "(keine)", and a null AdditionalContext adds an empty section.
        var prompt =
            $"{basePrompt}\r\n\r\nSprache des Angebots: {languageName}\r\n\r\n" +
            $"### Absender\r\n{(string.IsNullOrWhiteSpace(sender) ? "(nicht konfiguriert)" : sender)}\r\n\r\n" +
            $"### Gespraechszusammenfassung\r\n{summary ?? "(keine Zusammenfassung)"}\r\n\r\n" +
            $"### Gespraechsprotokoll (Auszug)\r\n{transcriptExcerpt}\r\n\r\n" +
            $"### Kundeninformation\r\nName: {customerName}\r\nFirma: {customerCompany}\r\n\r\n" +
            $"### Verfuegbare Produkte und Preise (aus Preset-Datei)\r\n{presetText}\r\n\r\n" +
            $"### Zusätzliche Produkte/Preise (benutzerdefiniert)\r\n{(string.IsNullOrWhiteSpace(customProducts) ? "(keine)" : customProducts)}\r\n\r\n" +
            $"### Zahlungsbedingungen\r\n{paymentTerms}\r\n\r\n" +
            $"### Gueltigkeit\r\n{validityDays} Tage\r\n\r\n" +
            $"### Zusaetzlicher Kontext\r\n{request.AdditionalContext}\r\n\r\n" +
            $"### Aufgabe\r\nErstelle ein strukturiertes Angebot auf {languageName} mit:\r\n" +
            "1. Anrede und Bezug auf das Gespräch\r\n" +
            "2. Empfohlene Produkte/Dienstleistungen basierend auf dem Gespraechsinhalt\r\n" +
            "3. Preisuebersicht (Tabelle)\r\n" +
            "4. Zahlungsbedingungen\r\n" +
            "5. Gueltigkeitshinweis\r\n" +
            "6. Freundlicher Abschluss\r\n\r\n" +
            "Schreibe das Angebot als fertigen Text, den man direkt versenden kann.";

        try
        {
            // null is passed as the second argument to GenerateTextAsync; a result that is not
            // successful returns its own message as the failure text.
            var result = await mistralService.GenerateTextAsync(prompt, null, cancellationToken);
            if (!result.Success)
                return Results.Ok(ConnectorActionResult.Fail(result.Message));

            // The metadata records the request's preset or "de", not the configured offer
            // language, and the output length in characters, or "0" when the output is null.
            var metadata = new Dictionary<string, string>
            {
                ["preset"] = request.Preset ?? "de",
                ["outputLength"] = result.OutputText?.Length.ToString() ?? "0"
            };
            return Results.Ok(new { success = true, offer = result.OutputText, metadata });
        }
        catch (Exception ex)
        {
            // Exceptions thrown while generating are turned into a failed result with the
            // exception message appended; exceptions from the earlier snapshot, settings or file
            // reads are not caught here.
            return Results.Ok(ConnectorActionResult.Fail("Angebotserstellung fehlgeschlagen: " + ex.Message));
        }
    }
}
