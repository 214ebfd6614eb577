/*
 * Settings administration for the UI: read and save the editable ConnectorSettings, save ACTweb
 * settings from a dedicated request, import softphone profiles, and list TAPI lines, audio devices
 * and ACT phone fields for selection.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorSettingsAdministration
{
    Task<ConnectorSettings> GetEditableSettingsAsync(CancellationToken cancellationToken);
    Task<ConnectorSettings> SaveSettingsAsync(ConnectorSettings settings, CancellationToken cancellationToken);
    Task<ConnectorSettings> SaveActWebSettingsAsync(ActWebApiSettingsUpdateRequest request, CancellationToken cancellationToken);
    Task<MicroSipProfileImportResult> ImportMicroSipProfilesAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the local import above, the caller passes the XML text itself; both imports report
    /// through MicroSipProfileImportResult.
    /// </summary>
    Task<MicroSipProfileImportResult> ImportSnomSettingsAsync(string xmlContent, CancellationToken cancellationToken);
    Task<IReadOnlyCollection<TapiLineOption>> GetAvailableTapiLinesAsync(CancellationToken cancellationToken);
    Task<IReadOnlyCollection<AudioDeviceDescriptor>> GetAudioDevicesAsync(CancellationToken cancellationToken);
    Task<ActPhoneFieldCatalog> GetActPhoneFieldCatalogAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The resolver is passed in with each call, so the caller chooses which profile source is
    /// synced.
    /// </summary>
    Task<ConnectorActionResult> SyncContactSourceProfilesAsync(IContactSourceProfileResolver resolver, CancellationToken cancellationToken);
}
