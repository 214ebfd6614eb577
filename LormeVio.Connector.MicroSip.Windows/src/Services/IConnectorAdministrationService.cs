namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// The whole administration surface as one service. The registration forwards each facet
/// interface to the single instance behind this one.
/// </summary>
public interface IConnectorAdministrationService :
    IConnectorStatusAdministration,
    IConnectorSettingsAdministration,
    IConnectorConnectionTesting,
    IConnectorMicroSipAdministration,
    IConnectorActAdministration,
    IConnectorRecordingAdministration,
    IConnectorAudioAdapterAdministration,
    IConnectorContactAdministration
{
}
