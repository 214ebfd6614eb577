namespace LormeVio.Connector.MicroSip.Windows.Startup;

/// <summary>
/// Was mit einem bereits belegten Autostart-Eintrag geschehen soll.
/// </summary>
public enum AutostartRepairAction
{
    /// <summary>
    /// Keep leaves the entry alone, Remove deletes it, and Requote rewrites it with corrected
    /// quoting.
    /// </summary>
    Keep,
    Remove,
    Requote,
}
