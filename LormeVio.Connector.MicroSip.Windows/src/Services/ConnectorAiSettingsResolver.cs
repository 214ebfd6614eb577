/*
 * Resolves the AI transcription settings and the daily transcription quota, preferring portal data
 * and falling back to local settings and a local quota store. GetResolvedSettingsAsync combines
 * local settings with the cached portal settings. GetQuotaStatusAsync can force a cache refresh,
 * runs a throttled live quota probe, then resolves settings and merges the portal day figures with
 * local aggregates. CanProcessAsync and RegisterProcessedAsync ask the portal first and fall back
 * to the local store. Every portal answer that carries a status is folded into one lock-guarded
 * "latest status" field, which keeps whichever status is newer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class ConnectorAiSettingsResolver : IConnectorAiSettingsResolver
{
    /// <summary>
    /// Minimum gap between non-forced live probes. The check is a strict greater-than, so a call
    /// exactly 25 s after the last probe still skips probing.
    /// </summary>
    private static readonly TimeSpan QuotaProbeThrottle = TimeSpan.FromSeconds(25);

    private readonly IConnectorSettingsStore _settingsStore;
    private readonly IPortalEventPublisher _portalEventPublisher;
    private readonly IPortalAiSettingsCacheService _portalAiSettingsCacheService;
    private readonly ITranscriptionQuotaStore _localQuotaStore;
    private readonly ILogger<ConnectorAiSettingsResolver> _logger;
    /// <summary>
    /// Newest portal usage status seen from any path: settings, probe, can-process or register. It
    /// is written only through SetLatestPortalUsageStatus under _usageStatusLock and read only as a
    /// clone, so callers never hold the shared instance.
    /// </summary>
    private TranscriptionQuotaStatus? _latestPortalUsageStatus;
    private readonly object _usageStatusLock = new();
    /// <summary>
    /// Starting at MinValue makes the first non-forced call probe at once, because now minus
    /// MinValue exceeds the throttle. This field is read and written only under _quotaProbeLock.
    /// </summary>
    private DateTimeOffset _lastQuotaProbeAt = DateTimeOffset.MinValue;
    private readonly object _quotaProbeLock = new();

    public ConnectorAiSettingsResolver(
        IConnectorSettingsStore settingsStore,
        IPortalEventPublisher portalEventPublisher,
        IPortalAiSettingsCacheService portalAiSettingsCacheService,
        ITranscriptionQuotaStore localQuotaStore,
        ILogger<ConnectorAiSettingsResolver> logger)
    {
        _settingsStore = settingsStore;
        _portalEventPublisher = portalEventPublisher;
        _portalAiSettingsCacheService = portalAiSettingsCacheService;
        _localQuotaStore = localQuotaStore;
        _logger = logger;
    }

    /// <summary>
    /// Portal values win whenever the cache fetch succeeded and returned data. Even then the
    /// summary and smoothing prompts come from local settings. In local mode the API key is empty,
    /// its expiry is null, and the quota status comes from the local store.
    /// </summary>
    public async Task<ResolvedAiSettings> GetResolvedSettingsAsync(CancellationToken cancellationToken)
    {
        var localSettings = await _settingsStore.GetAsync(cancellationToken);
        var portalSettings = await _portalAiSettingsCacheService.GetSettingsAsync(cancellationToken);

        if (portalSettings.Success && portalSettings.Data is not null)
        {
            // Merging with the stored latest status stops an older cached bundle from rolling back
            // usage that a later probe or register reported. For example, with the same date key,
            // a cached LastProcessedAt of 10:00 loses to a stored 10:05.
            var mergedUsageStatus = MergeUsageStatus(
                portalSettings.Data.UsageStatus,
                GetLatestPortalUsageStatusSnapshot());
            // The setter ignores a null status or a blank date key. In that case the merged value
            // is still returned below but is not stored.
            SetLatestPortalUsageStatus(mergedUsageStatus);

            return new ResolvedAiSettings(
                "portal",
                portalSettings.Message,
                portalSettings.Data.EnableRecordingTranscription,
                portalSettings.Data.MistralBaseUrl,
                portalSettings.Data.MistralApiKey ?? string.Empty,
                portalSettings.Data.MistralApiKeyExpiresAt,
                portalSettings.Data.TranscriptionIncludedMinutesPerDay,
                portalSettings.Data.TranscriptionExtraMinutesPerDay,
                portalSettings.Data.MistralTranscriptionModel,
                portalSettings.Data.MistralTextModel,
                portalSettings.Data.MistralVisionModel,
                portalSettings.Data.MistralLanguage,
                portalSettings.Data.MistralCreateSummary,
                portalSettings.Data.MistralSmoothTranscript,
                localSettings.MistralSummaryPrompt,
                localSettings.MistralSmoothingPrompt,
                mergedUsageStatus);
        }

        // These branches only log, and both fall through to the local result. An unavailable
        // endpoint logs at debug level and a failure logs as a warning. A successful fetch without
        // data logs nothing.
        if (!portalSettings.EndpointAvailable)
        {
            _logger.LogDebug("Portal AI settings endpoint unavailable. Falling back to local settings.");
        }
        else if (!portalSettings.Success)
        {
            _logger.LogWarning(
                "Portal AI settings could not be resolved. Falling back to local settings. {Message}",
                portalSettings.Message);
        }

        var localQuotaStatus = await _localQuotaStore.GetStatusAsync(localSettings, cancellationToken);
        // The message depends on whether the fetch itself succeeded (portal answered without data)
        // or failed (the portal message is prefixed to the note).
        var resolvedMessage = portalSettings.Success
            ? "Portal lieferte keine zentralen AI-Einstellungen – lokale Parameter aktiv (Schlüssel bleibt leer)."
            : portalSettings.Message + " Portal-Schlüssel fehlt – Transkription pausiert bis Portal-Integration korrigiert ist.";
        return new ResolvedAiSettings(
            "local",
            resolvedMessage,
            localSettings.EnableRecordingTranscription,
            localSettings.MistralBaseUrl,
            string.Empty,
            null,
            localSettings.TranscriptionIncludedMinutesPerDay,
            localSettings.TranscriptionExtraMinutesPerDay,
            localSettings.MistralTranscriptionModel,
            localSettings.MistralTextModel,
            localSettings.MistralVisionModel,
            localSettings.MistralLanguage,
            localSettings.MistralCreateSummary,
            localSettings.MistralSmoothTranscript,
            localSettings.MistralSummaryPrompt,
            localSettings.MistralSmoothingPrompt,
            localQuotaStatus);
    }

    /// <summary>
    /// Default overload that keeps the 25 s throttle on live probes.
    /// </summary>
    public Task<TranscriptionQuotaStatus> GetQuotaStatusAsync(CancellationToken cancellationToken)
        => GetQuotaStatusAsync(forceProbe: false, cancellationToken);

    /// <summary>
    /// forceProbe=true → sofortiger Probe-Call ohne Throttle (z.B. direkt nach
    /// Recording-Stop, damit das Tray-Popup nicht auf veraltete Zahlen wartet).
    /// Default (false) → wie bisher: nur alle 25 s ein Live-Probe.
    /// </summary>
    public async Task<TranscriptionQuotaStatus> GetQuotaStatusAsync(bool forceProbe, CancellationToken cancellationToken)
    {
        // Drift-Sync und forceProbe-Refresh:
        //   1. Drift-Sync: Snapshot-Compare (cached vs probe) nach Probe → Auto-Refresh
        //      des AI-Settings-Cache, damit das nächste recordinglist-Item nicht auf
        //      veraltete Werten zeigt.
        //   2. forceProbe: synchroner ForceRefreshAsync() direkt am Store, BEVOR wir den
        //      Snapshot in GetResolvedSettingsAsync lesen — sonst zeigt Tray-Popup, der
        //      sich öffnet noch während fire-and-forget Refresh läuft, alte Werte.
        if (forceProbe)
        {
            // The forced refresh is awaited before any settings read, so the
            // GetResolvedSettingsAsync call further down sees the refreshed cache. A failure is
            // only logged, and the method continues on the cached state.
            try { await _portalAiSettingsCacheService.ForceRefreshAsync(cancellationToken); }
            catch (Exception ex) { _logger.LogDebug(ex, "Force-Refresh des AI-Settings-Cache fehlgeschlagen — Fallback auf gecachten Stand."); }
        }

        var localSettings = await _settingsStore.GetAsync(cancellationToken);
        var localStatus = await _localQuotaStore.GetStatusAsync(localSettings, cancellationToken);
        var now = DateTimeOffset.UtcNow;

        var shouldProbePortal = false;
        // Checking and setting under one lock means that, of several concurrent callers inside the
        // window, only one probes. The timestamp is set before the probe runs, so a failed probe
        // still counts toward the throttle.
        lock (_quotaProbeLock)
        {
            shouldProbePortal = forceProbe || (now - _lastQuotaProbeAt) > QuotaProbeThrottle;
            if (shouldProbePortal) _lastQuotaProbeAt = now;
        }

        if (shouldProbePortal)
        {
            try
            {
                // The synthetic recording id has one-second resolution, and the probe passes a
                // duration of 0. Only the decision's status is used from the result.
                var probeRecordingId = $"bridge-quota-probe-{now:yyyyMMddHHmmss}";
                var probeResult = await _portalEventPublisher.CheckTranscriptionQuotaAsync(probeRecordingId, 0, cancellationToken);
                // The probe status goes into the shared field first. The later
                // GetResolvedSettingsAsync call merges it with the cached status, so a fresher
                // probe can outrank the cache.
                if (probeResult.Success && probeResult.Decision?.Status is not null)
                {
                    SetLatestPortalUsageStatus(probeResult.Decision.Status);
                    // Drift-Detection: Probe vs Cache vergleichen. Bei Diff sofort Cache refreshen.
                    await RefreshAiSettingsCacheIfProbeDriftsAsync(probeResult.Decision.Status, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Quota-Probe gegen Portal fehlgeschlagen — Fallback auf gecachten Stand.");
            }
        }

        // Resolving after the probe means the merged usage status already reflects the probe
        // result.
        var resolved = await GetResolvedSettingsAsync(cancellationToken);
        var portalStatus = resolved.UsageStatus;

        // Source-Override — wenn PortalAiSettingsCacheService keinen
        // brauchbaren UsageStatus geliefert hat (zB Heal-Pfad oder portalFallback-Quelle),
        // aber wir haben eben den Live-Probe gemacht, nutze den Probe-Status direkt.
        // Ohne das friert der Cache im portalFallback-State ohne UsedSeconds ein.
        if (resolved.Source == "portal"
            && resolved.TranscriptionIncludedMinutesPerDay > 0
            && (portalStatus is null || portalStatus.TotalMinutesPerDay <= 0 || string.IsNullOrWhiteSpace(portalStatus.DateKey)))
        {
            // Portal IST erreichbar (Source=portal) — Konfig ist da. Wenn der File-Cache
            // einen Status liefert, nutze ihn (besser). Sonst: Probe-Konfig + lokale Usage.
            var includedMin = resolved.TranscriptionIncludedMinutesPerDay;
            // This branch runs only when the source is portal with a positive included limit but
            // no usable status. It rebuilds the day status from the resolved limits.
            var extraMin = resolved.TranscriptionExtraMinutesPerDay;
            // Example: 30 included plus 10 extra gives 40 minutes, which is 2400 s. With 600 s
            // used, RemainingSeconds below becomes 1800.
            var totalMin = includedMin + extraMin;
            // The pattern `is > 0` on a nullable means that a missing portal status or zero portal
            // usage falls back to the local used seconds.
            var usedSeconds = portalStatus?.UsedSeconds is > 0 ? portalStatus.UsedSeconds : localStatus.UsedSeconds;
            // The date key comes from the portal status first, then the local status, and last
            // from the current UTC date formatted as yyyy-MM-dd.
            var dateKey = !string.IsNullOrWhiteSpace(portalStatus?.DateKey)
                ? portalStatus!.DateKey
                : (!string.IsNullOrWhiteSpace(localStatus.DateKey) ? localStatus.DateKey : DateTime.UtcNow.ToString("yyyy-MM-dd"));

            // Week and all-time fields stay unset here. MergeWithLocalAggregates fills them from
            // the local status before the result is returned.
            portalStatus = new TranscriptionQuotaStatus
            {
                DateKey = dateKey,
                IncludedMinutesPerDay = includedMin,
                ExtraMinutesPerDay = extraMin,
                TotalMinutesPerDay = totalMin,
                UsedSeconds = usedSeconds,
                RemainingSeconds = Math.Max(0, totalMin * 60 - usedSeconds),
                ProcessedRecordingsCount = portalStatus?.ProcessedRecordingsCount ?? localStatus.ProcessedRecordingsCount,
                LimitReached = false,
                LastProcessedAt = portalStatus?.LastProcessedAt ?? localStatus.LastProcessedAt,
            };
        }

        // Without any portal status, the local status is returned unchanged.
        if (portalStatus is not null)
        {
            return MergeWithLocalAggregates(portalStatus, localStatus);
        }
        return localStatus;
    }

    /// <summary>
    /// Day figures normally come from the portal status. Week and all-time counters and
    /// FirstProcessedAt always come from the local status, whichever side supplies the day figures.
    /// </summary>
    private static TranscriptionQuotaStatus MergeWithLocalAggregates(
        TranscriptionQuotaStatus portalStatus,
        TranscriptionQuotaStatus localStatus)
    {
        // Both nulls are tolerated even though the parameters are non-nullable. A missing local
        // status becomes an empty one, and a missing portal status returns the local one.
        if (localStatus is null)
        {
            localStatus = new TranscriptionQuotaStatus();
        }

        if (portalStatus is null)
        {
            return localStatus;
        }

        // Wenn Datumsschlüssel sich unterscheiden, ist der lokale Tagesstand aktueller.
        if (!string.IsNullOrWhiteSpace(localStatus.DateKey)
            && !string.IsNullOrWhiteSpace(portalStatus.DateKey)
            && !string.Equals(portalStatus.DateKey, localStatus.DateKey, StringComparison.Ordinal))
        {
            // When the two date keys differ, usage comes from the local status and its date, and
            // each limit comes from the portal when positive. Example: portal 30+10 on another day
            // and local 900 s used gives total 40, remaining 2400-900=1500 and LimitReached false.
            var includedMin = portalStatus.IncludedMinutesPerDay > 0 ? portalStatus.IncludedMinutesPerDay : localStatus.IncludedMinutesPerDay;
            var extraMin = portalStatus.ExtraMinutesPerDay > 0 ? portalStatus.ExtraMinutesPerDay : localStatus.ExtraMinutesPerDay;
            // The portal total is kept whenever it is positive, even if it differs from included
            // plus extra.
            var totalMin = portalStatus.TotalMinutesPerDay > 0 ? portalStatus.TotalMinutesPerDay : (includedMin + extraMin);
            var usedSeconds = Math.Max(0, localStatus.UsedSeconds);
            var remainingSeconds = Math.Max(0, totalMin * 60 - usedSeconds);

            return new TranscriptionQuotaStatus
            {
                DateKey = localStatus.DateKey,
                IncludedMinutesPerDay = includedMin,
                ExtraMinutesPerDay = extraMin,
                TotalMinutesPerDay = totalMin,
                UsedSeconds = usedSeconds,
                RemainingSeconds = remainingSeconds,
                ProcessedRecordingsCount = localStatus.ProcessedRecordingsCount,
                LimitReached = remainingSeconds <= 0,
                LastProcessedAt = localStatus.LastProcessedAt,
                WeekUsedSeconds = localStatus.WeekUsedSeconds,
                WeekProcessedRecordingsCount = localStatus.WeekProcessedRecordingsCount,
                AllTimeUsedSeconds = localStatus.AllTimeUsedSeconds,
                AllTimeProcessedRecordingsCount = localStatus.AllTimeProcessedRecordingsCount,
                FirstProcessedAt = localStatus.FirstProcessedAt,
            };
        }

        // Local day figures win when the portal status has no date key, or when the portal reports
        // all zeros while local has usage. Example: portal 0/0/0 against local 120 s used picks
        // local.
        var shouldUseLocalAggregate = string.IsNullOrWhiteSpace(portalStatus.DateKey)
            || (
                portalStatus.UsedSeconds == 0
                && portalStatus.TotalMinutesPerDay == 0
                && portalStatus.ProcessedRecordingsCount == 0
                && (localStatus.UsedSeconds > 0 || localStatus.ProcessedRecordingsCount > 0));

        var primaryStatus = shouldUseLocalAggregate ? localStatus : portalStatus;

        // LastProcessedAt falls back to the local value when the chosen primary status lacks one.
        return new TranscriptionQuotaStatus
        {
            DateKey = primaryStatus.DateKey,
            IncludedMinutesPerDay = primaryStatus.IncludedMinutesPerDay,
            ExtraMinutesPerDay = primaryStatus.ExtraMinutesPerDay,
            TotalMinutesPerDay = primaryStatus.TotalMinutesPerDay,
            UsedSeconds = primaryStatus.UsedSeconds,
            RemainingSeconds = primaryStatus.RemainingSeconds,
            ProcessedRecordingsCount = primaryStatus.ProcessedRecordingsCount,
            LimitReached = primaryStatus.LimitReached,
            LastProcessedAt = primaryStatus.LastProcessedAt ?? localStatus.LastProcessedAt,
            WeekUsedSeconds = localStatus.WeekUsedSeconds,
            WeekProcessedRecordingsCount = localStatus.WeekProcessedRecordingsCount,
            AllTimeUsedSeconds = localStatus.AllTimeUsedSeconds,
            AllTimeProcessedRecordingsCount = localStatus.AllTimeProcessedRecordingsCount,
            FirstProcessedAt = localStatus.FirstProcessedAt,
        };
    }

    /// <summary>
    /// Vergleicht Probe-Status mit aktuellem Cache-Status und stößt bei
    /// Drift (Quota-Limit unterscheidet sich) sofort einen Refresh des
    /// AI-Settings-Cache an. Damit bleibt das recordinglist-Item aktuell, sobald ein
    /// neues Bundle live zieht.
    /// </summary>
    private async Task RefreshAiSettingsCacheIfProbeDriftsAsync(
        TranscriptionQuotaStatus probeStatus,
        CancellationToken cancellationToken)
    {
        // Probes without a positive total or without a date key never trigger a refresh.
        if (probeStatus.TotalMinutesPerDay <= 0) return;
        if (string.IsNullOrWhiteSpace(probeStatus.DateKey)) return;

        PortalAiSettingsFetchResult? cachedFetch;
        try
        {
            // This reads the current cache snapshot to compare against. If reading throws, the
            // drift check is abandoned and only a debug entry is written.
            cachedFetch = await _portalAiSettingsCacheService.GetSettingsAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cache-Snapshot konnte für Drift-Detection nicht gelesen werden.");
            return;
        }

        if (!cachedFetch.Success || cachedFetch.Data is null)
        {
            return;
        }

        var cachedQuotaInc = cachedFetch.Data.TranscriptionIncludedMinutesPerDay;
        var cachedQuotaExt = cachedFetch.Data.TranscriptionExtraMinutesPerDay;
        var probeQuotaInc = probeStatus.IncludedMinutesPerDay;
        var probeQuotaExt = probeStatus.ExtraMinutesPerDay;

        // Only the included and extra limits are compared, not the total. Example: cache 30+10
        // against probe 30+20 triggers a refresh; cache 30+10 against probe 30+10 with different
        // used seconds does not.
        var quotaChanged = cachedQuotaInc != probeQuotaInc || cachedQuotaExt != probeQuotaExt;
        // UsedSeconds-Drift wird NICHT als Force-Refresh-Trigger genutzt:
        // jeder erfolgreiche Recording-Start registriert Usage und
        // hätte sonst bei jedem Folge-Probe einen vollen Bundle-Refetch ausgelöst.
        // Nur Limit-Änderungen sind tatsächlich Admin-relevant.

        if (!quotaChanged)
        {
            return;
        }

        _logger.LogInformation(
            "Drift erkannt: Cache {CachedIncluded}+{CachedExtra} ≠ Probe {ProbeIncluded}+{ProbeExtra} Min/Tag. AI-Settings-Cache wird automatisch refreshed.",
            cachedFetch.Data.TranscriptionIncludedMinutesPerDay,
            cachedFetch.Data.TranscriptionExtraMinutesPerDay,
            probeStatus.IncludedMinutesPerDay,
            probeStatus.ExtraMinutesPerDay);

        try
        {
            // The refresh is awaited inline, so GetQuotaStatusAsync's later settings read already
            // sees the new bundle. A failure is logged at debug level and otherwise ignored.
            await _portalAiSettingsCacheService.ForceRefreshAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Automatischer Drift-Refresh des AI-Settings-Cache fehlgeschlagen.");
        }
    }

    /// <summary>
    /// A status without a date key is dropped, because MergeUsageStatus orders statuses primarily
    /// by that key.
    /// </summary>
    private void SetLatestPortalUsageStatus(TranscriptionQuotaStatus? status)
    {
        if (status is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(status.DateKey))
        {
            return;
        }

        lock (_usageStatusLock)
        {
            _latestPortalUsageStatus = MergeUsageStatus(_latestPortalUsageStatus, status);
        }
    }

    private TranscriptionQuotaStatus? GetLatestPortalUsageStatusSnapshot()
    {
        lock (_usageStatusLock)
        {
            return CloneUsageStatus(_latestPortalUsageStatus);
        }
    }

    /// <summary>
    /// The later date key wins, by ordinal string comparison; a null key counts as empty and so
    /// loses to any set key. On equal dates the later LastProcessedAt wins, with null treated as
    /// MinValue. Next the higher UsedSeconds wins, then the higher ProcessedRecordingsCount; a full
    /// tie keeps current. Example: same date, both LastProcessedAt null, 300 s against 420 s → the
    /// candidate with 420 s wins. The result is always a clone.
    /// </summary>
    private static TranscriptionQuotaStatus? MergeUsageStatus(
        TranscriptionQuotaStatus? current,
        TranscriptionQuotaStatus? candidate)
    {
        if (current is null)
        {
            return CloneUsageStatus(candidate);
        }

        if (candidate is null)
        {
            return CloneUsageStatus(current);
        }

        var currentDate = current.DateKey ?? string.Empty;
        var candidateDate = candidate.DateKey ?? string.Empty;
        var dateComparison = string.CompareOrdinal(currentDate, candidateDate);
        if (dateComparison != 0)
        {
            return dateComparison > 0 ? CloneUsageStatus(current) : CloneUsageStatus(candidate);
        }

        var currentLastProcessedAt = current.LastProcessedAt ?? DateTimeOffset.MinValue;
        var candidateLastProcessedAt = candidate.LastProcessedAt ?? DateTimeOffset.MinValue;
        if (currentLastProcessedAt != candidateLastProcessedAt)
        {
            return currentLastProcessedAt > candidateLastProcessedAt ? CloneUsageStatus(current) : CloneUsageStatus(candidate);
        }

        if (current.UsedSeconds != candidate.UsedSeconds)
        {
            return current.UsedSeconds > candidate.UsedSeconds
                ? CloneUsageStatus(current)
                : CloneUsageStatus(candidate);
        }

        if (current.ProcessedRecordingsCount != candidate.ProcessedRecordingsCount)
        {
            return current.ProcessedRecordingsCount > candidate.ProcessedRecordingsCount
                ? CloneUsageStatus(current)
                : CloneUsageStatus(candidate);
        }

        return CloneUsageStatus(current);
    }

    /// <summary>
    /// Only the day fields are copied. Week and all-time counters and FirstProcessedAt stay at
    /// their defaults in every clone.
    /// </summary>
    private static TranscriptionQuotaStatus? CloneUsageStatus(TranscriptionQuotaStatus? status)
    {
        if (status is null)
        {
            return null;
        }

        return new TranscriptionQuotaStatus
        {
            DateKey = status.DateKey,
            IncludedMinutesPerDay = status.IncludedMinutesPerDay,
            ExtraMinutesPerDay = status.ExtraMinutesPerDay,
            TotalMinutesPerDay = status.TotalMinutesPerDay,
            UsedSeconds = status.UsedSeconds,
            RemainingSeconds = status.RemainingSeconds,
            ProcessedRecordingsCount = status.ProcessedRecordingsCount,
            LimitReached = status.LimitReached,
            LastProcessedAt = status.LastProcessedAt,
        };
    }

    /// <summary>
    /// A successful portal decision is returned as is, after its status is stored. On an
    /// unavailable endpoint, a failure or a null decision, the local store decides instead. The
    /// local settings are read up front but used only in that fallback.
    /// </summary>
    public async Task<TranscriptionQuotaDecision> CanProcessAsync(
        string recordingId,
        int durationSeconds,
        CancellationToken cancellationToken)
    {
        var localSettings = await _settingsStore.GetAsync(cancellationToken);
        var portalResult = await _portalEventPublisher.CheckTranscriptionQuotaAsync(recordingId, durationSeconds, cancellationToken);

        if (portalResult.Success && portalResult.Decision is not null)
        {
            // Decision.Status may be null; the setter then stores nothing.
            SetLatestPortalUsageStatus(portalResult.Decision.Status);
            return portalResult.Decision;
        }

        if (!portalResult.EndpointAvailable)
        {
            _logger.LogDebug("Portal transcription quota endpoint unavailable. Falling back to local quota.");
        }
        else if (!portalResult.Success)
        {
            _logger.LogWarning(
                "Portal transcription quota check failed. Falling back to local quota. {Message}",
                portalResult.Message);
        }

        return await _localQuotaStore.CanProcessAsync(recordingId, durationSeconds, localSettings, cancellationToken);
    }

    /// <summary>
    /// Local usage is registered first and in every case, so the local aggregates include this
    /// recording even when the portal call fails.
    /// </summary>
    public async Task<TranscriptionQuotaStatus> RegisterProcessedAsync(
        string recordingId,
        int durationSeconds,
        CancellationToken cancellationToken)
    {
        var localSettings = await _settingsStore.GetAsync(cancellationToken);
        var localStatus = await _localQuotaStore.RegisterProcessedAsync(recordingId, durationSeconds, localSettings, cancellationToken);

        var portalResult = await _portalEventPublisher.RegisterProcessedTranscriptionAsync(recordingId, durationSeconds, cancellationToken);
        if (portalResult.Success && portalResult.Status is not null)
        {
            SetLatestPortalUsageStatus(portalResult.Status);
            // The portal day figures are combined with the local week and all-time aggregates
            // gathered by the registration above.
            return MergeWithLocalAggregates(portalResult.Status, localStatus);
        }

        if (!portalResult.EndpointAvailable)
        {
            _logger.LogDebug("Portal transcription usage register endpoint unavailable. Local quota is leading source.");
        }
        else if (!portalResult.Success)
        {
            _logger.LogWarning(
                "Portal transcription usage register failed. Local quota is leading source. {Message}",
                portalResult.Message);
        }

        return localStatus;
    }
}
