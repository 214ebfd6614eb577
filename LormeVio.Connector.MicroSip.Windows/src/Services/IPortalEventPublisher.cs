using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Activities;
using LormeVio.Contracts.Calls;
// The connector's upload request (with the local file path) is meant, not the portal's form.
using CallRecordingUploadRequest = LormeVio.Connector.MicroSip.Windows.Models.CallRecordingUploadRequest;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Portal client for call events, recordings, activities, contact directories, tenant settings,
/// quota, connector checks, subscription and trial.
/// </summary>
public interface IPortalEventPublisher
{
    Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> PublishAsync(CallEventRequest request, CancellationToken cancellationToken);
    Task<ConnectorActionResult> PublishRecordingAsync(CallRecordingUploadRequest request, CancellationToken cancellationToken);
    Task<ConnectorActionResult> CreateActivityAsync(CreateActivityRequest request, CancellationToken cancellationToken);
    Task<ContactDirectoryFetchResult> FetchContactDirectoryAsync(ContactDirectoryFetchRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Same as FetchContactDirectoryAsync, but limited to one named source.
    /// </summary>
    Task<ContactDirectoryFetchResult> FetchContactDirectoryBySourceAsync(ContactDirectoryFetchRequest request, string source, CancellationToken cancellationToken);
    Task<LormeVioClientInfoFetchResult> FetchLormeVioClientInfoAsync(CancellationToken cancellationToken);
    Task<PortalAiSettingsFetchResult> FetchTenantAiSettingsAsync(CancellationToken cancellationToken);
    Task<PortalComplianceSettingsFetchResult> FetchTenantComplianceSettingsAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The quota is checked before processing and registered after it. Both use the recording id,
    /// which may be null, and the duration in seconds.
    /// </summary>
    Task<PortalTranscriptionQuotaDecisionResult> CheckTranscriptionQuotaAsync(string? recordingId, int durationSeconds, CancellationToken cancellationToken);
    Task<PortalTranscriptionQuotaStatusResult> RegisterProcessedTranscriptionAsync(string? recordingId, int durationSeconds, CancellationToken cancellationToken);
    Task<ConnectorActionResult> CreateContactHistoryAsync(CreateContactHistoryRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Prueft beim Portal, ob der aktuelle Connector noch existiert.
    /// </summary>
    Task<ConnectorSelfFetchResult> FetchConnectorSelfAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Schlaegt die Subscription-Daten des Mandanten beim Portal nach.
    /// </summary>
    Task<PortalTenantSubscriptionLookupResult> FetchTenantSubscriptionLookupAsync(string customerCode,
        CancellationToken cancellationToken);

    /// <summary>
    /// Verlaengert die Trial-Subscription des angemeldeten Connectors um die angegebene Anzahl Tage.
    /// </summary>
    Task<PortalTrialExtensionResult> ExtendTrialAsync(int days, CancellationToken cancellationToken);
}
