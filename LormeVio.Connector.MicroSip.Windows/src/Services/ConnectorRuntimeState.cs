/*
 * Thread-safe store for the connector's latest status: the last result of each background action,
 * the worker heartbeat time, an active-call flag with a watchdog, a maintenance flag and
 * contact-fetch progress. Setters may be called from any thread, and every member takes the same
 * lock. GetSnapshot copies the heartbeat and action results into a ConnectorRuntimeSnapshot. Call,
 * maintenance and contact-fetch state are read through their own members instead.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Null in any property means no value was recorded since the state object was created.
/// </summary>
public sealed class ConnectorRuntimeSnapshot
{
    public DateTimeOffset? LastWorkerHeartbeatAt { get; init; }
    public ConnectorActionResult? LastPortalProbe { get; init; }
    public ConnectorActionResult? LastActFrameworkProbe { get; init; }
    public ConnectorActionResult? LastActHistoryWrite { get; init; }
    public ConnectorActionResult? LastMicroSipAction { get; init; }
    public ConnectorActionResult? LastPortalPublish { get; init; }
    public ConnectorActionResult? LastRecordingUpload { get; init; }
    public ConnectorActionResult? LastContactSync { get; init; }
    public ConnectorActionResult? LastActPluginInstall { get; init; }
    public ConnectorActionResult? LastMistralProbe { get; init; }
}

public sealed class ConnectorRuntimeState : IConnectorRuntimeState
{
    // Hard upper bound on how long a call may keep us in the "call active" state before
    // it's assumed stale.
    private static readonly TimeSpan MaxCallActiveDuration = TimeSpan.FromHours(6);

    /// <summary>
    /// One lock guards every field, and each member holds it only for a few assignments or reads.
    /// </summary>
    private readonly Lock _gate = new();
    private DateTimeOffset? _lastWorkerHeartbeatAt;
    private ConnectorActionResult? _lastPortalProbe;
    private ConnectorActionResult? _lastActFrameworkProbe;
    private ConnectorActionResult? _lastActHistoryWrite;
    private ConnectorActionResult? _lastMicroSipAction;
    private ConnectorActionResult? _lastPortalPublish;
    private ConnectorActionResult? _lastRecordingUpload;
    private ConnectorActionResult? _lastContactSync;
    private ConnectorActionResult? _lastActPluginInstall;
    private ConnectorActionResult? _lastMistralProbe;
    private bool _callActive;
    private DateTimeOffset? _callActiveSince;
    private string? _contactFetchSource;
    private int _contactFetchLoadedCount;
    private bool _microSipMaintenance;

    /// <summary>
    /// Overwrites the time with the current UTC time on each call, so only the latest heartbeat is
    /// kept.
    /// </summary>
    public void MarkWorkerHeartbeat()
    {
        using (_gate.EnterScope())
        {
            _lastWorkerHeartbeatAt = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// This and the setters below replace the previous result, so the last write wins and no
    /// history is kept.
    /// </summary>
    public void SetLastPortalProbe(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastPortalProbe = result;
        }
    }

    public void SetLastActFrameworkProbe(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastActFrameworkProbe = result;
        }
    }

    public void SetLastActHistoryWrite(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastActHistoryWrite = result;
        }
    }

    public void SetLastMicroSipAction(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastMicroSipAction = result;
        }
    }

    public void SetLastPortalPublish(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastPortalPublish = result;
        }
    }

    public void SetLastRecordingUpload(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastRecordingUpload = result;
        }
    }

    public void SetLastContactSync(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastContactSync = result;
        }
    }

    public void SetLastActPluginInstall(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastActPluginInstall = result;
        }
    }

    public void SetLastMistralProbe(ConnectorActionResult result)
    {
        using (_gate.EnterScope())
        {
            _lastMistralProbe = result;
        }
    }

    /// <summary>
    /// Calling with true restarts the watchdog clock even if a call was already active; false
    /// clears the start time.
    /// </summary>
    public void SetCallActive(bool active)
    {
        using (_gate.EnterScope())
        {
            _callActive = active;
            _callActiveSince = active ? DateTimeOffset.UtcNow : null;
        }
    }

    public bool IsCallActive
    {
        get
        {
            using (_gate.EnterScope())
            {
                if (!_callActive)
                {
                    return false;
                }

                // Watchdog: if the flag has been stuck "on" for too long, treat it as stale.
                if (_callActiveSince is { } since && DateTimeOffset.UtcNow - since > MaxCallActiveDuration)
                {
                    // The stored flag stays set and only the reported value changes: set at 08:00,
                    // read at 14:01, this returns false until SetCallActive is called again.
                    return false;
                }

                return true;
            }
        }
    }

    public void SetMicroSipMaintenance(bool active)
    {
        using (_gate.EnterScope())
        {
            _microSipMaintenance = active;
        }
    }

    public bool IsMicroSipMaintenance
    {
        get
        {
            using (_gate.EnterScope())
            {
                return _microSipMaintenance;
            }
        }
    }

    public void SetContactFetchProgress(string? source, int loadedCount)
    {
        using (_gate.EnterScope())
        {
            // A blank or whitespace source means no fetch is running, and the count is stored
            // either way.
            _contactFetchSource = string.IsNullOrWhiteSpace(source) ? null : source;
            _contactFetchLoadedCount = loadedCount;
        }
    }

    public (bool IsFetching, string Source, int LoadedCount) GetContactFetchProgress()
    {
        using (_gate.EnterScope())
        {
            // IsFetching derives from the source alone; when idle, Source is empty and the count
            // may still hold the last value set.
            return (_contactFetchSource is not null, _contactFetchSource ?? string.Empty, _contactFetchLoadedCount);
        }
    }

    /// <summary>
    /// The snapshot leaves out call, maintenance and contact-fetch state.
    /// </summary>
    public ConnectorRuntimeSnapshot GetSnapshot()
    {
        using (_gate.EnterScope())
        {
            return new ConnectorRuntimeSnapshot
            {
                LastWorkerHeartbeatAt = _lastWorkerHeartbeatAt,
                LastPortalProbe = _lastPortalProbe,
                LastActFrameworkProbe = _lastActFrameworkProbe,
                LastActHistoryWrite = _lastActHistoryWrite,
                LastMicroSipAction = _lastMicroSipAction,
                LastPortalPublish = _lastPortalPublish,
                LastRecordingUpload = _lastRecordingUpload,
                LastContactSync = _lastContactSync,
                LastActPluginInstall = _lastActPluginInstall,
                LastMistralProbe = _lastMistralProbe
            };
        }
    }
}
