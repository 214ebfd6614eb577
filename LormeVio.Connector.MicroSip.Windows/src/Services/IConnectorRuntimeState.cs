/*
 * Holds the connector's runtime status: one setter per subsystem takes the latest
 * ConnectorActionResult, two flags track an active call and softphone maintenance, and GetSnapshot
 * returns everything as one ConnectorRuntimeSnapshot.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorRuntimeState
{
    void MarkWorkerHeartbeat();
    void SetLastPortalProbe(ConnectorActionResult result);
    void SetLastActFrameworkProbe(ConnectorActionResult result);
    void SetLastActHistoryWrite(ConnectorActionResult result);
    void SetLastMicroSipAction(ConnectorActionResult result);
    void SetLastPortalPublish(ConnectorActionResult result);
    void SetLastRecordingUpload(ConnectorActionResult result);
    void SetLastContactSync(ConnectorActionResult result);
    void SetLastActPluginInstall(ConnectorActionResult result);
    void SetLastMistralProbe(ConnectorActionResult result);
    /// <summary>
    /// Paired with the IsCallActive property below; the setter returns nothing, so a caller that
    /// needs the current value reads the property.
    /// </summary>
    void SetCallActive(bool active);
    bool IsCallActive { get; }
    ConnectorRuntimeSnapshot GetSnapshot();
    void SetMicroSipMaintenance(bool active);
    bool IsMicroSipMaintenance { get; }

    /// <summary>Melde den Kontakt-Abruf-Fortschritt (Source-Name + bisher geladene Kontaktanzahl).</summary>
    void SetContactFetchProgress(string source, int loadedCount);

    /// <summary>Liefert den aktuellen Kontakt-Abruf-Fortschritt: (IsFetching, Source, LoadedCount).</summary>
    (bool IsFetching, string Source, int LoadedCount) GetContactFetchProgress();
}
