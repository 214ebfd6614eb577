using System.Diagnostics;
using System.Globalization;
using System.Xml.Linq;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// The softphone process, found by the path in MicroSipExecutablePath. MicroSIP has no remote API:
/// it is started, given a number to dial and told to exit through its command line, and its call
/// list is read from the calls file beside its configuration.
/// </summary>
public sealed class MicroSipProcessService(
    IConnectorSettingsStore settingsStore,
    IConnectorRuntimeState runtimeState,
    ILogger<MicroSipProcessService> logger) : IMicroSipProcessService
{
    /// <summary>MicroSIP's call list, kept beside its microsip.ini.</summary>
    public const string CallsFileName = "Calls.xml";

    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

    // Calls that ended before this service was created are history, not pending events.
    private readonly DateTimeOffset _captureSince = DateTimeOffset.UtcNow;
    private readonly HashSet<string> _capturedCallIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Keeps what MicroSIP can dial: digits, * and #, and a leading +. Spaces, dashes, slashes,
    /// brackets and letters are dropped; a null or blank number gives an empty string.
    /// </summary>
    public static string SanitizePhoneNumberForDial(string? phoneNumber)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
        {
            return string.Empty;
        }

        var trimmed = phoneNumber.Trim();
        var digits = new string(trimmed.Where(c => char.IsAsciiDigit(c) || c is '*' or '#').ToArray());
        return trimmed.StartsWith('+') && digits.Length > 0 ? "+" + digits : digits;
    }

    public async Task<ConnectorActionResult> EnsureRunningAsync(CancellationToken cancellationToken) =>
        await IsRunningAsync(cancellationToken)
            ? ConnectorActionResult.Ok("MicroSIP läuft.")
            : await StartAsync(cancellationToken);

    public async Task<ConnectorActionResult> StartAsync(CancellationToken cancellationToken)
    {
        var executablePath = (await settingsStore.GetAsync(cancellationToken)).MicroSipExecutablePath;
        if (IsProgramRunning(executablePath))
        {
            return ConnectorActionResult.Ok("MicroSIP läuft bereits.");
        }

        return Record(StartExecutable(executablePath, string.Empty, "MicroSIP", logger) ?? ConnectorActionResult.Ok("MicroSIP wurde gestartet."));
    }

    public async Task<ConnectorActionResult> StopIfRunningAsync(CancellationToken cancellationToken)
    {
        var executablePath = (await settingsStore.GetAsync(cancellationToken)).MicroSipExecutablePath;
        if (!IsProgramRunning(executablePath))
        {
            return ConnectorActionResult.Ok("MicroSIP läuft nicht.");
        }

        // MicroSIP closes itself on /exit and saves its state (the start that hands /exit over ends
        // too); what is still there afterwards is ended.
        StartExecutable(executablePath, "/exit", "MicroSIP", logger);
        for (var waited = TimeSpan.Zero; waited < ExitTimeout && IsProgramRunning(executablePath); waited += PollInterval)
        {
            await Task.Delay(PollInterval, cancellationToken);
        }

        foreach (var process in FindProcesses(executablePath))
        {
            using (process)
            {
                logger.LogWarning("MicroSIP (PID {ProcessId}) hat sich nicht beendet und wird abgebrochen.", process.Id);
                process.Kill();
                await process.WaitForExitAsync(cancellationToken);
            }
        }

        return Record(ConnectorActionResult.Ok("MicroSIP wurde beendet."));
    }

    public async Task<ConnectorActionResult> RestartAsync(CancellationToken cancellationToken)
    {
        var stopped = await StopIfRunningAsync(cancellationToken);
        return stopped.Success ? await StartAsync(cancellationToken) : stopped;
    }

    /// <summary>
    /// Dials by starting MicroSIP with the number, as the softphone hands a command line to its
    /// running instance (or starts with it). The number is cleaned and passed through the dial
    /// rules; with AppendSipDomainOnDial the domain of the chosen profile selects its account.
    /// </summary>
    public async Task<ConnectorActionResult> DialAsync(DialCommand command, CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var target = MicroSipCallControlService.PrepareDialTarget(command.PhoneNumber, settings);
        if (string.IsNullOrWhiteSpace(target))
        {
            return Record(ConnectorActionResult.Fail("Keine gültige Rufnummer zum Wählen angegeben."));
        }

        var profileId = string.IsNullOrWhiteSpace(command.ProfileId) ? settings.ActiveMicroSipProfileId : command.ProfileId.Trim();
        var domain = settings.MicroSipProfiles
            .FirstOrDefault(p => string.Equals(p.ProfileId, profileId, StringComparison.OrdinalIgnoreCase))?.SipDomain;
        if (settings.AppendSipDomainOnDial && !string.IsNullOrWhiteSpace(domain))
        {
            target = $"{target}@{domain.Trim()}";
        }

        return Record(StartExecutable(settings.MicroSipExecutablePath, target, "MicroSIP", logger)
            ?? ConnectorActionResult.Ok($"Wählvorgang für {target} an MicroSIP übergeben."));
    }

    public async Task<bool> IsRunningAsync(CancellationToken cancellationToken) =>
        IsProgramRunning((await settingsStore.GetAsync(cancellationToken)).MicroSipExecutablePath);

    public async Task<MicroSipCallHistorySnapshot> GetCallHistoryAsync(CancellationToken cancellationToken)
    {
        var settings = await settingsStore.GetAsync(cancellationToken);
        var configurationPath = MicroSipConfigurationService.ResolveConfigurationPath(settings.MicroSipExecutablePath);
        if (configurationPath is null)
        {
            return new MicroSipCallHistorySnapshot { Result = ConnectorActionResult.Fail("Keine MicroSIP-Konfiguration (microsip.ini) gefunden.") };
        }

        var callsPath = Path.Combine(Path.GetDirectoryName(configurationPath)!, CallsFileName);
        try
        {
            var items = File.Exists(callsPath) ? ReadCalls(await File.ReadAllTextAsync(callsPath, cancellationToken)) : [];
            return new MicroSipCallHistorySnapshot
            {
                Result = ConnectorActionResult.Ok($"{items.Count} Anrufe in der MicroSIP-Anrufliste."),
                ConfigurationPath = configurationPath,
                Items = items,
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            logger.LogWarning(exception, "MicroSIP-Anrufliste {Path} konnte nicht gelesen werden.", callsPath);
            return new MicroSipCallHistorySnapshot
            {
                Result = ConnectorActionResult.Fail($"MicroSIP-Anrufliste konnte nicht gelesen werden: {exception.Message}"),
                ConfigurationPath = configurationPath,
            };
        }
    }

    /// <summary>
    /// What is new since the last capture (and since this service started), each reported once: an
    /// incoming call that rings (call-start), then the calls that have ended, oldest first.
    /// </summary>
    public async Task<IReadOnlyCollection<MicroSipClientEvent>> CapturePendingEventsAsync(CancellationToken cancellationToken)
    {
        var calls = (await GetCallHistoryAsync(cancellationToken)).Items;
        var ringing = calls
            .Where(call => call.Direction == "Inbound" && call.AnsweredAt is null && call.EndedAt is null
                && call.StartedAt >= _captureSince && _capturedCallIds.Add("ringing:" + call.CallId))
            .Select(call => new MicroSipClientEvent
            {
                EventType = "call-start", Direction = call.Direction, PhoneNumber = call.PhoneNumber, CallId = call.CallId, OccurredAt = call.StartedAt,
            });
        var ended = calls
            .Where(call => call.EndedAt >= _captureSince && _capturedCallIds.Add(call.CallId))
            .OrderBy(call => call.EndedAt)
            .Select(call => new MicroSipClientEvent
            {
                Direction = call.Direction,
                PhoneNumber = call.PhoneNumber,
                CallId = call.CallId,
                OccurredAt = call.StartedAt,
                AnsweredAt = call.AnsweredAt,
                CompletedAt = call.EndedAt,
                DurationSeconds = call.DurationSeconds,
            });
        return ringing.Concat(ended).ToArray();
    }

    /// <summary>
    /// A call is in progress while the hooks report one, or while the running MicroSIP lists a
    /// call that has not ended.
    /// </summary>
    public async Task<bool> IsCallInProgressAsync(CancellationToken cancellationToken)
    {
        if (runtimeState.IsCallActive)
        {
            return true;
        }

        return await IsRunningAsync(cancellationToken)
            && (await GetCallHistoryAsync(cancellationToken)).Items.Any(call => call.EndedAt is null);
    }

    /// <summary>
    /// Starts a program with a command line, from its own folder, as MicroSIP's own command line is
    /// handed to its running instance. Returns null when started, else the failure.
    /// </summary>
    internal static ConnectorActionResult? StartExecutable(string? executablePath, string arguments, string programName, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return ConnectorActionResult.Fail($"{programName} wurde nicht gefunden.");
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = arguments,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory,
                UseShellExecute = true
            });
            logger.LogInformation("{Program}-Befehl {Command} gesendet.", programName, arguments);
            return null;
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "{Program}-Befehl {Command} konnte nicht gesendet werden.", programName, arguments);
            return ConnectorActionResult.Fail($"{programName}-Befehl konnte nicht gesendet werden: {exception.Message}");
        }
    }

    internal static bool IsProgramRunning(string? executablePath)
    {
        var processes = FindProcesses(executablePath);
        processes.ForEach(process => process.Dispose());
        return processes.Count > 0;
    }

    /// <summary>The processes of this session whose program file is exactly the given path.</summary>
    internal static List<Process> FindProcesses(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return [];
        }

        var expectedPath = Path.GetFullPath(executablePath);
        var found = new List<Process>();
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expectedPath)))
        {
            string? fileName = null;
            try
            {
                fileName = OwnSessionProcessFilter.IsOwnSession(process) ? process.MainModule?.FileName : null;
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // Exited meanwhile or not ours to read.
            }

            if (fileName is not null && string.Equals(Path.GetFullPath(fileName), expectedPath, StringComparison.OrdinalIgnoreCase))
            {
                found.Add(process);
            }
            else
            {
                process.Dispose();
            }
        }

        return found;
    }

    /// <summary>
    /// Reads the calls file: &lt;calls&gt; with one &lt;call&gt; a call (id, number, name, direction
    /// in|out, start, answer, end as ISO 8601), newest first. A call without end is in progress.
    /// </summary>
    internal static IReadOnlyCollection<MicroSipCallHistoryEntry> ReadCalls(string xml)
    {
        static DateTimeOffset? Time(XElement call, string name) =>
            DateTimeOffset.TryParse((string?)call.Attribute(name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value) ? value : null;

        return XDocument.Parse(xml).Root?.Elements("call")
            .Select(call => (Call: call, Started: Time(call, "start"), Answered: Time(call, "answer"), Ended: Time(call, "end")))
            .Where(c => c.Started is not null && !string.IsNullOrWhiteSpace((string?)c.Call.Attribute("id")))
            .Select(c => new MicroSipCallHistoryEntry
            {
                CallId = (string)c.Call.Attribute("id")!,
                StartedAt = c.Started!.Value,
                AnsweredAt = c.Answered,
                EndedAt = c.Ended,
                DisplayName = (string?)c.Call.Attribute("name") ?? string.Empty,
                PhoneNumber = (string?)c.Call.Attribute("number") ?? string.Empty,
                Direction = (string?)c.Call.Attribute("direction") == "in" ? "Inbound" : "Outbound",
                DurationSeconds = c.Answered is { } answered && c.Ended is { } ended ? (int)Math.Max(0, (ended - answered).TotalSeconds) : 0,
            })
            .OrderByDescending(entry => entry.StartedAt)
            .ToArray() ?? [];
    }

    private ConnectorActionResult Record(ConnectorActionResult result)
    {
        runtimeState.SetLastMicroSipAction(result);
        return result;
    }
}
