using System.Diagnostics;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Tells whether a process runs in the same logon session as this connector, so that on a shared
/// machine each user's connector only touches that user's programs.
/// </summary>
public static class OwnSessionProcessFilter
{
    private static readonly int CurrentSessionId = Process.GetCurrentProcess().SessionId;

    /// <summary>
    /// A process whose session cannot be read (it has exited, or access is denied) counts as not
    /// ours.
    /// </summary>
    public static bool IsOwnSession(Process process)
    {
        try
        {
            return process.SessionId == CurrentSessionId;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
