/*
 * Registers the connector's configuration, services and background work with the dependency
 * injection container in one extension method, called with the application's configuration. Three
 * option types are bound to named configuration sections. HTTP-backed services are added as typed
 * clients and the rest as singletons. Several singletons are then forwarded to extra interfaces,
 * or to IHostedService, so that every consumer and the host share one instance. Hosted services
 * are added through both AddHostedService and forwarding registrations, and the host starts them
 * in the order they appear here.
 */
using LormeVio.Connector.MicroSip.Windows.HostedServices;
using LormeVio.Connector.MicroSip.Windows.IpcServer;
using LormeVio.Connector.MicroSip.Windows.Options;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.License;
using LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;
using LormeVio.Connector.MicroSip.Windows.Services.PhoneDirectory;
using LormeVio.Connector.MicroSip.Windows.Services.Provisioning;
using LormeVio.Connector.MicroSip.Windows.Services.UserDirectory;
using LormeVio.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LormeVio.Connector.MicroSip.Windows.Startup;

public static class ConnectorServiceRegistrationExtensions
{
    /// <summary>
    /// Returns the same collection it was given so calls can be chained. Most registrations here
    /// can appear in any order, except those that share a service type (IUserDirectoryProvider,
    /// IHostedService), whose registration order is the order they enumerate in.
    /// </summary>
    public static IServiceCollection AddConnectorServices(this IServiceCollection services, IConfiguration configuration)
    {
        // GetSection never returns null; a missing section binds an empty section, so the options
        // keep their default property values instead of failing at startup.
        services.Configure<MicroSipConnectorOptions>(configuration.GetSection("MicroSipConnector"));
        services.Configure<ConnectorSecurityOptions>(configuration.GetSection("Security"));
        services.Configure<ConnectorSiteOptions>(configuration.GetSection("ConnectorSite"));

        // A typed client is registered as transient, and each instance receives an HttpClient
        // created by IHttpClientFactory. The Act framework client on the next line is a plain
        // singleton with no managed HttpClient.
        services.AddHttpClient<IPortalEventPublisher, PortalEventPublisher>();
        services.AddSingleton<IActFrameworkDirectoryClient, ActFrameworkDirectoryClient>();
        services.AddHttpClient<IActWebApiDirectoryClient, ActWebApiDirectoryClient>();
        services.AddHttpClient<IMistralAudioProcessingService, MistralAudioProcessingService>();
        services.AddHttpClient<IExternalRecordingTranscriptionService, ExternalRecordingTranscriptionService>();
        services.AddSingleton<IActPluginNavigationClient, ActPluginNavigationClient>();
        services.AddSingleton<IActPluginInstallerService, ActPluginInstallerService>();
        services.AddSingleton<IActCallHistoryStore, ActCallHistoryStore>();
        services.AddSingleton<ITranscriptionQuotaStore, TranscriptionQuotaStore>();
        services.AddSingleton<IConnectorSettingsStore, ConnectorSettingsStore>();
        services.AddSingleton<IPhoneNumberFormatter, PhoneNumberFormatter>();
        // Registered only by its concrete type, so consumers must ask for SmartPhoneNormalizer
        // itself; no interface resolves to it.
        services.AddSingleton<SmartPhoneNormalizer>();
        services.AddSingleton<IContactSourceProfileResolver, ContactSourceProfileResolver>();
        services.AddSingleton<IPortalAiSettingsCacheService, PortalAiSettingsCacheService>();
        services.AddSingleton<IConnectorAiSettingsResolver, ConnectorAiSettingsResolver>();
        services.AddSingleton<IConnectorComplianceResolver, ConnectorComplianceResolver>();
        services.AddSingleton<IOptimizationAuditService, OptimizationAuditService>();
        services.AddSingleton<IConnectorRuntimeState, ConnectorRuntimeState>();
        services.AddSingleton<IAudioDeviceCatalogService, AudioDeviceCatalogService>();
        services.AddSingleton<IMicroSipProcessService, MicroSipProcessService>();
        services.AddSingleton<IMicroSipCallControlService, MicroSipCallControlService>();
        services.AddSingleton<ITapiLineService, TapiLineService>();
        services.AddSingleton<IDesktopCallClientService, DesktopCallClientService>();
        services.AddSingleton<IMicroSipConfigurationService, MicroSipConfigurationService>();
        services.AddSingleton<ICallRecordingForwarder, CallRecordingForwarder>();
        services.AddSingleton<IConnectorPermissionsService, ConnectorPermissionsService>();
        services.AddSingleton<ILicenseStateService, LicenseStateService>();
        services.AddSingleton<ICallJournalPortalForwarder, CallJournalPortalForwarder>();
        services.AddSingleton<IBridgeUpdateService, BridgeUpdateService>();
        services.AddSingleton<IMicroSipUpdateService, MicroSipUpdateService>();
        services.AddSingleton<IWindowsAutoStartService, WindowsAutoStartService>();
        // These OAuth and lookup services are concrete-only singletons, resolvable only by their
        // class names.
        services.AddSingleton<GoogleContactsOAuthService>();
        services.AddSingleton<MicrosoftContactsOAuthService>();
        services.AddSingleton<PhoneNumberLookupService>();

        // Helper services for number decomposition, fuzzy search and deeplink building, all
        // registered as concrete singletons.
        services.AddSingleton<PhoneNumberDecomposer>();
        services.AddSingleton<LocalDirectoryFuzzySearch>();
        services.AddSingleton<DirectoryDeeplinkBuilder>();

        // INumberResearchProvider has a single registration here, as a typed client backed by
        // GoogleCustomSearchProvider.
        services.AddHttpClient<INumberResearchProvider, GoogleCustomSearchProvider>();

        services.AddSingleton<NumberResearchAggregator>();

        services.AddSingleton<IPhoneRecordResolver, PhoneRecordResolver>();

        // Directorio de usuarios: 3 providers.
        services.AddHttpClient<PortalUserDirectoryProvider>();
        // The two HTTP-based providers are registered by concrete type as typed clients and the
        // local one as a singleton. The forwarding lines below then expose each of them as
        // IUserDirectoryProvider.
        services.AddHttpClient<ActWebUserDirectoryProvider>();
        services.AddSingleton<ActLocalUserDirectoryProvider>();
        // Each forwarding factory runs once because the registration is a singleton, so it
        // captures one instance even where the concrete type is a transient typed client.
        // Resolving IEnumerable<IUserDirectoryProvider> yields portal, Act web and Act local in
        // that order. Resolving a single IUserDirectoryProvider returns the last one, the Act
        // local provider.
        services.AddSingleton<IUserDirectoryProvider>(sp => sp.GetRequiredService<PortalUserDirectoryProvider>());
        services.AddSingleton<IUserDirectoryProvider>(sp => sp.GetRequiredService<ActWebUserDirectoryProvider>());
        services.AddSingleton<IUserDirectoryProvider>(sp => sp.GetRequiredService<ActLocalUserDirectoryProvider>());
        services.AddSingleton<UserDirectoryRouter>();
        services.AddHostedService<UserDirectoryWarmupHostedService>();

        services.AddSingleton<ITranscriptionCacheStore, TranscriptionCacheStore>();
        services.AddSingleton<MicroSipInstallerService>();
        // Forwarding the interface to the concrete registration makes both lookups return one
        // shared instance. Registering the interface with its own implementation type would create
        // a second object.
        services.AddSingleton<IMicroSipInstallerService>(sp => sp.GetRequiredService<MicroSipInstallerService>());
        services.AddSingleton<MeetingRecorderService>();
        services.AddSingleton<ILocalContactDirectoryStore, LocalContactDirectoryStore>();
        services.AddSingleton<IPrivateContactStore, PrivateContactStore>();
        services.AddSingleton<ICallListStore, CallListStore>();
        services.AddSingleton<ICallListGroupSourceService, CallListGroupSourceService>();
        services.AddSingleton<IAudioRetentionCleanupService, AudioRetentionCleanupService>();
        services.AddHostedService<AudioRetentionCleanupHostedService>();
        services.AddSingleton<IMicroSipContactSyncService, MicroSipContactSyncService>();
        services.AddSingleton<ISipProviderCatalogService, SipProviderCatalogService>();
        services.AddSingleton<IPortalConnectFlowService, PortalConnectFlowService>();
        services.AddSingleton<AudioAutomationService>();
        // The service is reachable as IAudioAutomationService and as a hosted service through the
        // same singleton. AddHostedService<AudioAutomationService> would construct a separate
        // instance that the interface consumers would never see.
        services.AddSingleton<IAudioAutomationService>(sp => sp.GetRequiredService<AudioAutomationService>());
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<AudioAutomationService>());
        services.AddSingleton<AudioWatchdogService>();
        // Same pattern as the audio automation service: one watchdog instance serves both
        // interface callers and the host's start and stop calls.
        services.AddSingleton<IAudioWatchdogService>(sp => sp.GetRequiredService<AudioWatchdogService>());
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<AudioWatchdogService>());
        services.AddSingleton<ScreenCaptureService>();
        services.AddHttpClient<ScreenCaptureUploadService>();
        services.AddHostedService<ScreenCaptureRetentionHostedService>();
        services.AddSingleton<IVirtualAudioAdapterService, VirtualAudioAdapterService>();
        services.AddSingleton<IConnectorAdministrationService, ConnectorAdministrationService>();
        // Eight narrower administration interfaces all resolve to the single
        // IConnectorAdministrationService instance. These factories compile only because that
        // interface converts implicitly to each of them, so it must inherit all eight.
        services.AddSingleton<IConnectorStatusAdministration>(sp => sp.GetRequiredService<IConnectorAdministrationService>());
        services.AddSingleton<IConnectorSettingsAdministration>(sp => sp.GetRequiredService<IConnectorAdministrationService>());
        services.AddSingleton<IConnectorConnectionTesting>(sp => sp.GetRequiredService<IConnectorAdministrationService>());
        services.AddSingleton<IConnectorMicroSipAdministration>(sp => sp.GetRequiredService<IConnectorAdministrationService>());
        services.AddSingleton<IConnectorActAdministration>(sp => sp.GetRequiredService<IConnectorAdministrationService>());
        services.AddSingleton<IConnectorRecordingAdministration>(sp => sp.GetRequiredService<IConnectorAdministrationService>());
        services.AddSingleton<IConnectorAudioAdapterAdministration>(sp => sp.GetRequiredService<IConnectorAdministrationService>());
        services.AddSingleton<IConnectorContactAdministration>(sp => sp.GetRequiredService<IConnectorAdministrationService>());
        services.AddSingleton<IMeetingPortalDispatcher, MeetingPortalDispatcher>();
        services.AddSingleton<IFeedbackSubmissionService, FeedbackSubmissionService>();
        services.AddSingleton<ITermsAcceptanceService, TermsAcceptanceService>();
        services.AddSingleton<IPortalProvisioningService, PortalProvisioningService>();
        services.AddSingleton<ProcessLauncher>();
        services.AddHttpClient<PortalSsoLinkResolver>();
        services.AddSingleton<CallProtocolWindowService>();
        // The protocol window service is both the presenter that callers use and a hosted service
        // the host starts. It is forwarded so both roles share one object and its state.
        services.AddSingleton<ICallProtocolPresenter>(sp => sp.GetRequiredService<CallProtocolWindowService>());
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<CallProtocolWindowService>());
        services.AddSingleton<AppWindowService>();
        services.AddSingleton<IAppWindowService>(sp => sp.GetRequiredService<AppWindowService>());
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<AppWindowService>());
        services.AddSingleton<ConnectorTrayHostedService>();
        // The tray service fills three roles as one singleton: incoming-call notification
        // presenter, screen-region capture trigger and hosted service.
        services.AddSingleton<IIncomingCallNotificationPresenter>(
            sp => sp.GetRequiredService<ConnectorTrayHostedService>());
        services.AddSingleton<IScreenRegionCaptureTrigger>(
            sp => sp.GetRequiredService<ConnectorTrayHostedService>());
        services.AddSingleton<IHostedService>(sp => sp.GetRequiredService<ConnectorTrayHostedService>());

        // These background services join the IHostedService registrations above. The host starts
        // hosted services in registration order and stops them in reverse.
        services.AddHostedService<ConnectorPermissionsRefreshHostedService>();

        services.AddHostedService<LicenseRefreshHostedService>();

        services.AddHostedService<BridgeUpdateCheckHostedService>();

        services.AddHostedService<MicroSipUpdateCheckHostedService>();

        services.AddHostedService<MicroSipManagedEnforcementHostedService>();

        services.AddHostedService<MicroSipProcessWatchdogHostedService>();

        services.AddHostedService<PortalAiSettingsRefreshHostedService>();

        services.AddHostedService<TranscriptionCacheCleanupHostedService>();

        services.AddHostedService<FeedbackQueueRetryHostedService>();

        // Registered last, so the main worker starts after every other hosted service has started
        // and is the first to be stopped on shutdown.
        services.AddHostedService<MicroSipConnectorWorker>();

        // Returns the collection passed in, allowing further registrations to be chained after
        // this call.
        return services;
    }
}
