/*
 * Keeps a per-day tally of transcribed recording seconds in a JSON file and checks new recordings
 * against a daily limit taken from the connector settings. The state is loaded from disk once, on
 * first use, and then stays in memory in _cache; a one-permit semaphore serializes every read and
 * change of that cache and every write of the file. CanProcessAsync only decides and changes
 * nothing, while RegisterProcessedAsync adds a recording to today's entry, updates the lifetime
 * totals and rewrites the whole file. Both methods, and GetStatusAsync, return a status that
 * BuildStatus derives from the daily, seven-day and lifetime figures.
 */
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class TranscriptionQuotaStore : ITranscriptionQuotaStore
{
    /// <summary>
    /// Used both as the fallback daily allowance in minutes and as the factor that turns minutes
    /// into seconds, so 90 minutes gives a limit of 5400 seconds.
    /// </summary>
    private const int IncludedTranscriptionMinutesPerDay = 60;
    /// <summary>
    /// Upper bound on the number of day entries kept; TrimState removes the oldest entries beyond
    /// it.
    /// </summary>
    private const int MaxDays = 365;
    private const int WeekWindowDays = 7;
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly ILogger<TranscriptionQuotaStore> _logger;
    private readonly Func<DateTimeOffset> _nowFactory;
    /// <summary>
    /// Not reentrant, so a method that already holds the gate must not call GetStateAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Loaded once and never reloaded, so changes made to the file by anything else after loading
    /// are not seen.
    /// </summary>
    private TranscriptionQuotaState? _cache;

    public TranscriptionQuotaStore(ILogger<TranscriptionQuotaStore> logger)
        : this(filePath: null, logger: logger)
    {
    }

    public TranscriptionQuotaStore(
        string? filePath,
        ILogger<TranscriptionQuotaStore> logger,
        Func<DateTimeOffset>? nowFactory = null)
    {
        _logger = logger;
        // Day keys and the week window come from the local date of this clock.
        _nowFactory = nowFactory ?? (() => DateTimeOffset.Now);
        FilePath = string.IsNullOrWhiteSpace(filePath)
            ? ConnectorStoragePaths.ResolveTranscriptionUsageFilePath()
            : filePath;
    }

    public string FilePath { get; }

    public async Task<TranscriptionQuotaStatus> GetStatusAsync(
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        // The state is fetched before the gate is taken, because GetStateAsync takes and releases
        // the gate itself and would block if the gate were already held.
        var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
        var todayKey = GetTodayKey();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return BuildStatus(settings, state, todayKey);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<TranscriptionQuotaDecision> CanProcessAsync(
        string recordingId,
        int durationSeconds,
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        // A blank id becomes empty, and an empty id is never treated as already counted.
        var normalizedRecordingId = NormalizeRecordingId(recordingId);
        var normalizedDurationSeconds = NormalizeDurationSeconds(durationSeconds);
        var state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
        var todayKey = GetTodayKey();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The decision can be stale once the gate is released if a registration follows; the
            // later registration is what actually records usage.
            state.Days.TryGetValue(todayKey, out var usage);
            // With no entry for today, an empty usage stands in, so the duplicate check finds
            // nothing.
            usage ??= new TranscriptionQuotaDayUsage();
            var status = BuildStatus(settings, state, todayKey);

            if (!string.IsNullOrWhiteSpace(normalizedRecordingId) &&
                usage.Recordings.ContainsKey(normalizedRecordingId))
            {
                return new TranscriptionQuotaDecision(
                    Allowed: true,
                    AlreadyCounted: true,
                    Message: "Recording wurde für das heutige Transkriptionskontingent bereits angerechnet.",
                    Status: status);
            }

            // Arriving exactly at the limit is still allowed. For example, with the included
            // setting at 0 (fallback 60) and 30 extra minutes, the limit is 5400 seconds; 5000
            // used plus a 500-second recording gives 5500 and is refused.
            if ((status.UsedSeconds + normalizedDurationSeconds) > (status.TotalMinutesPerDay * IncludedTranscriptionMinutesPerDay))
            {
                return new TranscriptionQuotaDecision(
                    Allowed: false,
                    AlreadyCounted: false,
                    Message: BuildLimitReachedMessage(status),
                    Status: status);
            }

            return new TranscriptionQuotaDecision(
                Allowed: true,
                AlreadyCounted: false,
                Message: "Recording liegt innerhalb des heutigen Transkriptionskontingents.",
                Status: status);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<TranscriptionQuotaStatus> RegisterProcessedAsync(
        string recordingId,
        int durationSeconds,
        ConnectorSettings settings,
        CancellationToken cancellationToken)
    {
        var normalizedRecordingId = NormalizeRecordingId(recordingId);
        var normalizedDurationSeconds = NormalizeDurationSeconds(durationSeconds);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The load happens here rather than through GetStateAsync because this method already
            // holds the gate.
            _cache ??= await LoadAsync(cancellationToken).ConfigureAwait(false);
            var todayKey = GetTodayKey();
            var usage = GetOrCreateUsage(_cache, todayKey);

            // A recording id that is blank or already present changes nothing and leaves the file
            // as it is, so registering the same id twice on one day counts it once; ids are
            // compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(normalizedRecordingId) &&
                !usage.Recordings.ContainsKey(normalizedRecordingId))
            {
                var nowAt = _nowFactory();
                usage.Recordings[normalizedRecordingId] = normalizedDurationSeconds;
                usage.UsedSeconds += normalizedDurationSeconds;
                usage.UpdatedAt = nowAt;

                _cache.LifetimeUsedSeconds += normalizedDurationSeconds;
                _cache.LifetimeProcessedRecordings += 1;
                _cache.FirstProcessedAt ??= nowAt;
                _cache.LastProcessedAt = nowAt;

                // Trimming happens before saving, so the file never holds more than MaxDays day
                // entries.
                TrimState(_cache);
                await SaveAsync(_cache, cancellationToken).ConfigureAwait(false);
            }

            return BuildStatus(settings, _cache, todayKey);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<TranscriptionQuotaState> GetStateAsync(CancellationToken cancellationToken)
    {
        // Fast path without the gate; once set, _cache is never cleared, so the unlocked read can
        // only see null or the loaded state.
        if (_cache is not null)
        {
            return _cache;
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The check is repeated inside the gate, because another caller may have finished
            // loading while this one was waiting.
            _cache ??= await LoadAsync(cancellationToken).ConfigureAwait(false);
            return _cache;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<TranscriptionQuotaState> LoadAsync(CancellationToken cancellationToken)
    {
        // A missing file yields empty state; a JSON null also does. Read or parse errors are not
        // caught here and reach the caller.
        if (!File.Exists(FilePath))
        {
            return new TranscriptionQuotaState();
        }

        await using var stream = File.OpenRead(FilePath);
        var restored = await JsonSerializer.DeserializeAsync<TranscriptionQuotaState>(
            stream,
            SerializerOptions,
            cancellationToken).ConfigureAwait(false);
        var normalized = restored ?? new TranscriptionQuotaState();
        // Today's UsedSeconds and the lifetime totals are rebuilt from the stored data before the
        // state is used.
        NormalizeState(normalized);
        TrimState(normalized);
        return normalized;
    }

    private async Task SaveAsync(TranscriptionQuotaState state, CancellationToken cancellationToken)
    {
        var directoryPath = Path.GetDirectoryName(FilePath);
        // GetDirectoryName returns null or empty for a bare file name, in which case no directory
        // is created.
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // File.Create truncates any existing file, so each save writes the complete state.
        await using var stream = File.Create(FilePath);
        await JsonSerializer.SerializeAsync(stream, state, SerializerOptions, cancellationToken)
            .ConfigureAwait(false);
        _logger.LogInformation("Transcription quota usage updated at {FilePath}.", FilePath);
    }

    private TranscriptionQuotaDayUsage GetOrCreateUsage(TranscriptionQuotaState state, string todayKey)
    {
        if (!state.Days.TryGetValue(todayKey, out var usage))
        {
            usage = new TranscriptionQuotaDayUsage
            {
                UpdatedAt = _nowFactory(),
            };
            state.Days[todayKey] = usage;
        }

        // Guards against a null Recordings value coming from the JSON file.
        usage.Recordings ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        return usage;
    }

    private TranscriptionQuotaStatus BuildStatus(
        ConnectorSettings settings,
        TranscriptionQuotaState state,
        string todayKey)
    {
        state.Days.TryGetValue(todayKey, out var usage);

        // Zero or negative included minutes fall back to 60; negative extra minutes count as 0.
        var includedMinutesPerDay = settings.TranscriptionIncludedMinutesPerDay > 0
            ? settings.TranscriptionIncludedMinutesPerDay
            : IncludedTranscriptionMinutesPerDay;
        var extraMinutesPerDay = Math.Max(0, settings.TranscriptionExtraMinutesPerDay);
        var totalMinutesPerDay = includedMinutesPerDay + extraMinutesPerDay;
        var usedSeconds = Math.Max(0, usage?.UsedSeconds ?? 0);
        var maxSeconds = totalMinutesPerDay * IncludedTranscriptionMinutesPerDay;
        var remainingSeconds = Math.Max(0, maxSeconds - usedSeconds);
        // The window covers today and the six days before it; day keys that do not parse as
        // yyyy-MM-dd are left out.
        var weekStart = _nowFactory().Date.AddDays(-(WeekWindowDays - 1));
        var weekUsedSeconds = 0;
        var weekProcessedRecordingsCount = 0;

        foreach (var (dateKey, dayUsage) in state.Days)
        {
            if (DateTime.TryParseExact(
                    dateKey,
                    "yyyy-MM-dd",
                    null,
                    System.Globalization.DateTimeStyles.None,
                    out var day) &&
                day >= weekStart)
            {
                weekUsedSeconds += Math.Max(0, dayUsage?.UsedSeconds ?? 0);
                weekProcessedRecordingsCount += dayUsage?.Recordings?.Count ?? 0;
            }
        }

        return new TranscriptionQuotaStatus
        {
            DateKey = todayKey,
            IncludedMinutesPerDay = includedMinutesPerDay,
            ExtraMinutesPerDay = extraMinutesPerDay,
            TotalMinutesPerDay = totalMinutesPerDay,
            UsedSeconds = usedSeconds,
            RemainingSeconds = remainingSeconds,
            ProcessedRecordingsCount = usage?.Recordings?.Count ?? 0,
            LimitReached = remainingSeconds <= 0,
            LastProcessedAt = state.LastProcessedAt ?? usage?.UpdatedAt,
            WeekUsedSeconds = weekUsedSeconds,
            WeekProcessedRecordingsCount = weekProcessedRecordingsCount,
            AllTimeUsedSeconds = state.LifetimeUsedSeconds,
            AllTimeProcessedRecordingsCount = state.LifetimeProcessedRecordings,
            FirstProcessedAt = state.FirstProcessedAt,
        };
    }

    private string GetTodayKey()
    {
        return _nowFactory().Date.ToString("yyyy-MM-dd");
    }

    private static string NormalizeRecordingId(string? recordingId)
    {
        return string.IsNullOrWhiteSpace(recordingId)
            ? string.Empty
            : recordingId.Trim();
    }

    private static int NormalizeDurationSeconds(int durationSeconds)
    {
        // Zero or negative durations count as 1 second, so every registered recording adds at
        // least one second.
        return Math.Max(1, durationSeconds);
    }

    private static string BuildLimitReachedMessage(TranscriptionQuotaStatus status)
    {
        return $"Das heutige Transkriptionslimit ist erreicht ({status.TotalMinutesPerDay} Min./Tag, davon {status.IncludedMinutesPerDay} Min. inklusive). Für mehr Minuten bitte Zubuchung hinterlegen.";
    }

    private static void NormalizeState(TranscriptionQuotaState state)
    {
        // Each day's UsedSeconds is recomputed as the sum of its recordings, each counted as at
        // least 1 second, so a stored total that disagrees is overwritten.
        foreach (var usage in state.Days.Values)
        {
            usage.Recordings ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            usage.UsedSeconds = usage.Recordings.Values
                .Select(NormalizeDurationSeconds)
                .DefaultIfEmpty(0)
                .Sum();
        }

        // Lifetime totals are rebuilt only when none are stored but day data exists; the rebuilt
        // totals cover only the days still kept.
        if (state.LifetimeUsedSeconds == 0 && state.Days.Count > 0)
        {
            long lifetimeUsedSeconds = 0;
            long lifetimeProcessedRecordings = 0;
            DateTimeOffset? firstProcessedAt = null;
            DateTimeOffset? lastProcessedAt = null;

            foreach (var (dateKey, usage) in state.Days)
            {
                lifetimeUsedSeconds += Math.Max(0, usage.UsedSeconds);
                lifetimeProcessedRecordings += usage.Recordings?.Count ?? 0;

                if (DateTime.TryParseExact(
                        dateKey,
                        "yyyy-MM-dd",
                        null,
                        System.Globalization.DateTimeStyles.None,
                        out var day))
                {
                    // The rebuilt first and last timestamps are midnight UTC of the earliest and
                    // latest day keys, and they only fill values that are missing.
                    var dayStart = new DateTimeOffset(day, TimeSpan.Zero);
                    if (firstProcessedAt is null || dayStart < firstProcessedAt.Value)
                    {
                        firstProcessedAt = dayStart;
                    }

                    if (lastProcessedAt is null || dayStart > lastProcessedAt.Value)
                    {
                        lastProcessedAt = dayStart;
                    }
                }
            }

            state.LifetimeUsedSeconds = lifetimeUsedSeconds;
            state.LifetimeProcessedRecordings = lifetimeProcessedRecordings;
            state.FirstProcessedAt ??= firstProcessedAt;
            state.LastProcessedAt ??= lastProcessedAt;
        }
    }

    private static void TrimState(TranscriptionQuotaState state)
    {
        if (state.Days.Count <= MaxDays)
        {
            return;
        }

        // Ordinal order of yyyy-MM-dd keys is chronological, so the oldest days are removed first.
        var keysToRemove = state.Days.Keys
            .OrderBy(key => key, StringComparer.Ordinal)
            .Take(state.Days.Count - MaxDays)
            .ToArray();

        foreach (var key in keysToRemove)
        {
            state.Days.Remove(key);
        }
    }

    /// <summary>
    /// Root object that is serialized to and from the file.
    /// </summary>
    private sealed class TranscriptionQuotaState
    {
        public long LifetimeUsedSeconds { get; set; }

        public long LifetimeProcessedRecordings { get; set; }

        public DateTimeOffset? FirstProcessedAt { get; set; }

        public DateTimeOffset? LastProcessedAt { get; set; }

        /// <summary>
        /// Keyed by local date in yyyy-MM-dd form.
        /// </summary>
        public Dictionary<string, TranscriptionQuotaDayUsage> Days { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class TranscriptionQuotaDayUsage
    {
        public int UsedSeconds { get; set; }

        public DateTimeOffset UpdatedAt { get; set; }

        /// <summary>
        /// Recording id mapped to the seconds counted for it.
        /// </summary>
        public Dictionary<string, int> Recordings { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }
}
