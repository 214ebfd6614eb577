namespace LormeVio.Connector.MicroSip.Windows.Models;

// Parts of ConnectorStatusSnapshot whose services are not written yet. No code reads or writes a
// member of them so far; the service that fills each one gives it its fields.

public sealed class AiSettingsStatusSnapshot
{
}

public sealed class AudioAutomationStatusSnapshot
{
}

public sealed class AudioWatchdogStatusSnapshot
{
}
