/*
 * Keeps call lists in one JSON file, loading it lazily into an in-memory cache the first time any
 * public method needs it and serving every later read from that cache. Each public method takes a
 * one-slot semaphore before touching the cache, so loads, reads and writes never overlap. Mutating
 * methods copy the cached list, change the copy, write it to disk through a temporary file and
 * only then make it the new cache. List and item ids are matched case-insensitively, and item
 * status changes also stamp call and completion times.
 */
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Verwaltet Callisten persistent in einer JSON-Datei im LocalAppData-Verzeichnis
/// des Connectors.
/// </summary>
/// <remarks>
/// <para>
/// <b>Warum JSON statt SQLite?</b> So bleibt das Editieren einer Liste ohne
/// C#-Code-Änderung möglich (Datei anschauen, direkt editieren).
/// </para>
/// <para>
/// <b>Parallelität:</b> Ein <see cref="SemaphoreSlim"/> serialisiert alle
/// Lese-/Schreibzugriffe. Das verhindert, dass parallele Aufrufer sich
/// gegenseitig überschreiben.
/// </para>
/// </remarks>
public sealed class CallListStore : ICallListStore
{
    /// <summary>
    /// Erlaubte Status-Werte. Bewusst klein gehalten – "open/called" sind die
    /// aktiven Zustände, "done/skipped" terminale Stati.
    /// </summary>
    private static readonly string[] AllowedStatuses = { "open", "called", "done", "skipped" };

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and indentation
    /// keeps the file readable for hand edits.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions SerializerOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly Microsoft.Extensions.Logging.ILogger<CallListStore> _logger;
    /// <summary>
    /// An initial and maximum count of one makes this a mutual-exclusion lock that, unlike a lock
    /// statement, can be held across awaited file I/O.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Null until the first EnsureLoadedAsync; it is never reset, so the file is read at most once
    /// per instance and changes made to it while the process runs are overwritten by the next
    /// write.
    /// </summary>
    private System.Collections.Generic.List<Models.CallList>? _cache;

    /// <summary>Standard-Konstruktor (Path aus <c>ConnectorStoragePaths</c>).</summary>
    public CallListStore(Microsoft.Extensions.Logging.ILogger<CallListStore> logger)
        : this(filePath: null, logger: logger)
    {
    }

    /// <summary>Konstruktor mit explizitem Datei-Pfad (Tests, Multi-Tenant-Setups).</summary>
    public CallListStore(string? filePath, Microsoft.Extensions.Logging.ILogger<CallListStore> logger)
    {
        _logger = logger;
        // A null or whitespace-only path falls back to the shared storage location, so it behaves
        // like the logger-only constructor.
        FilePath = string.IsNullOrWhiteSpace(filePath)
            ? ConnectorStoragePaths.ResolveCallListsFilePath()
            : filePath!;
    }

    /// <inheritdoc />
    public string FilePath { get; }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Models.CallListSummary>> GetSummariesAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        // If the wait is cancelled, the exception is thrown before the try block, so Release is
        // not called for a slot that was never taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var lists = await EnsureLoadedAsync(cancellationToken);
            // Neueste Liste oben.
            return lists
                .OrderByDescending(l => l.UpdatedAt)
                .Select(ToSummary)
                .ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<Models.CallList?> GetAsync(string listId, System.Threading.CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var lists = await EnsureLoadedAsync(cancellationToken);
            // Returns the cached instance itself, or null when no id matches.
            return lists.FirstOrDefault(l => string.Equals(l.Id, listId, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<Models.CallList> CreateAsync(Models.CallListCreateRequest request, System.Threading.CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // Entries without a phone number are dropped silently; each kept entry gets a fresh
        // 32-character hex id and starts as "open". Blank optional fields become null through
        // Normalize, while a missing Name becomes an empty string.
        var items = (request.Items ?? [])
            .Where(i => !string.IsNullOrWhiteSpace(i.PhoneNumber))
            .Select(i => new Models.CallListItem(
                Id: Guid.NewGuid().ToString("N"),
                Name: (i.Name ?? string.Empty).Trim(),
                PhoneNumber: i.PhoneNumber.Trim(),
                CompanyName: Normalize(i.CompanyName),
                Email: Normalize(i.Email),
                Notes: Normalize(i.Notes),
                Status: "open",
                LastCalledAt: null,
                CompletedAt: null))
            .ToList();

        // The record is built before the gate is taken, so its ids and timestamps are fixed at
        // call time even if the caller then waits. A blank name becomes "Callliste " followed by
        // the local creation time as day.month.year hours:minutes.
        var list = new Models.CallList(
            Id: Guid.NewGuid().ToString("N"),
            Name: string.IsNullOrWhiteSpace(request.Name) ? $"Callliste {now.ToLocalTime():dd.MM.yyyy HH:mm}" : request.Name.Trim(),
            SourceType: string.IsNullOrWhiteSpace(request.SourceType) ? "manual" : request.SourceType.Trim(),
            SourceDescription: (request.SourceDescription ?? string.Empty).Trim(),
            CreatedAt: now,
            UpdatedAt: now,
            Items: items);

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Working on a copy means a failed write leaves the cache unchanged, because
            // PersistAsync replaces it only after the file move succeeds.
            var lists = (await EnsureLoadedAsync(cancellationToken)).ToList();
            lists.Add(list);
            await PersistAsync(lists, cancellationToken);
            return list;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<Models.CallList?> RenameAsync(string listId, string name, System.Threading.CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var lists = (await EnsureLoadedAsync(cancellationToken)).ToList();
            var index = lists.FindIndex(l => string.Equals(l.Id, listId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return null;
            }

            // The with expression creates a new record and replaces the slot, so an object a
            // caller got earlier from GetAsync keeps the old name.
            lists[index] = lists[index] with { Name = name.Trim(), UpdatedAt = DateTimeOffset.UtcNow };
            await PersistAsync(lists, cancellationToken);
            return lists[index];
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<bool> DeleteAsync(string listId, System.Threading.CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var lists = (await EnsureLoadedAsync(cancellationToken)).ToList();
            // RemoveAll drops every list whose id matches ignoring case; the file is rewritten
            // only when at least one was removed.
            var removed = lists.RemoveAll(l => string.Equals(l.Id, listId, StringComparison.OrdinalIgnoreCase));
            if (removed == 0)
            {
                return false;
            }

            await PersistAsync(lists, cancellationToken);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async System.Threading.Tasks.Task<Models.CallListItem?> SetItemStatusAsync(
        string listId, string itemId, string status, System.Threading.CancellationToken cancellationToken)
    {
        // Status is compared after trimming and lower-casing, so " Done " is accepted as "done";
        // any other value returns null without taking the lock, the same result as an unknown list
        // or item.
        var normalizedStatus = (status ?? string.Empty).Trim().ToLowerInvariant();
        if (!AllowedStatuses.Contains(normalizedStatus))
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var lists = (await EnsureLoadedAsync(cancellationToken)).ToList();
            var listIndex = lists.FindIndex(l => string.Equals(l.Id, listId, StringComparison.OrdinalIgnoreCase));
            if (listIndex < 0)
            {
                return null;
            }

            var items = lists[listIndex].Items.ToList();
            var itemIndex = items.FindIndex(i => string.Equals(i.Id, itemId, StringComparison.OrdinalIgnoreCase));
            if (itemIndex < 0)
            {
                return null;
            }

            var now = DateTimeOffset.UtcNow;
            // Timestamps follow the status: "called" sets LastCalledAt and keeps CompletedAt,
            // "done" or "skipped" set CompletedAt, and "open" clears CompletedAt but keeps
            // LastCalledAt. For example, an item marked called and then done carries both times,
            // and setting it back to open leaves only LastCalledAt.
            var updated = items[itemIndex] with
            {
                Status = normalizedStatus,
                LastCalledAt = normalizedStatus == "called" ? now : items[itemIndex].LastCalledAt,
                CompletedAt = normalizedStatus is "done" or "skipped" ? now : (normalizedStatus == "open" ? null : items[itemIndex].CompletedAt)
            };
            items[itemIndex] = updated;
            // The list's UpdatedAt is bumped too, which moves it to the top of GetSummariesAsync.
            lists[listIndex] = lists[listIndex] with { Items = items, UpdatedAt = now };

            await PersistAsync(lists, cancellationToken);
            return updated;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Konvertiert eine <see cref="Models.CallList"/> in die schlanke Summary.</summary>
    private static Models.CallListSummary ToSummary(Models.CallList list) => new(
        Id: list.Id,
        Name: list.Name,
        SourceType: list.SourceType,
        SourceDescription: list.SourceDescription,
        CreatedAt: list.CreatedAt,
        UpdatedAt: list.UpdatedAt,
        TotalCount: list.Items.Count,
        OpenCount: list.Items.Count(i => i.Status is "open" or "called"));

    /// <summary>Trimmt String-Inputs auf <c>null</c> wenn leer (vermeidet sprechende Leerstrings im JSON).</summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Lädt die Datei einmalig in den Cache (idempotent unter dem Gate).</summary>
    private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Models.CallList>> EnsureLoadedAsync(
        System.Threading.CancellationToken cancellationToken)
    {
        // Runs only while the caller holds the gate, so this check and the assignments below
        // cannot race.
        if (_cache is not null)
        {
            return _cache;
        }

        // A missing file is not an error: the store starts empty and the file is created on the
        // first write.
        if (!System.IO.File.Exists(FilePath))
        {
            _cache = new System.Collections.Generic.List<Models.CallList>();
            return _cache;
        }

        // Cancellation and I/O errors propagate with _cache still null, so the next call tries the
        // file again; any other failure, such as malformed JSON, is logged and replaced by an
        // empty list that the next write saves over the file.
        try
        {
            await using var stream = System.IO.File.OpenRead(FilePath);
            var loaded = await System.Text.Json.JsonSerializer.DeserializeAsync<System.Collections.Generic.List<Models.CallList>>(
                stream, SerializerOptions, cancellationToken);
            // A file containing only the JSON literal null deserializes to null and is treated as
            // an empty store.
            _cache = loaded ?? new System.Collections.Generic.List<Models.CallList>();
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException and not System.IO.IOException)
        {
            // Unlesbare Datei: Start mit leerer Liste; der nächste Schreibvorgang
            // überschreibt die Datei.
            _logger.LogWarning(ex, "Calllisten konnten nicht geladen werden ({Path}) — starte mit leerer Liste.", FilePath);
            _cache = new System.Collections.Generic.List<Models.CallList>();
        }

        return _cache;
    }

    /// <summary>Schreibt die Liste zurück auf die Platte (atomar via temp-Datei).</summary>
    private async System.Threading.Tasks.Task PersistAsync(
        System.Collections.Generic.List<Models.CallList> lists,
        System.Threading.CancellationToken cancellationToken)
    {
        var dir = System.IO.Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            System.IO.Directory.CreateDirectory(dir);
        }

        // Atomarer Write über temp + ersetzen, damit ein externer Reader keine
        // halbgeschriebene Datei sieht.
        var tempPath = FilePath + ".tmp";
        // File.Create truncates a .tmp file left behind by an earlier interrupted write.
        await using (var stream = System.IO.File.Create(tempPath))
        {
            await System.Text.Json.JsonSerializer.SerializeAsync(stream, lists, SerializerOptions, cancellationToken);
        }
        // The existing target is replaced by the move; if serialization threw before this point,
        // the original file is untouched and only the temp file remains.
        System.IO.File.Move(tempPath, FilePath, overwrite: true);

        // The passed list becomes the cache only now, after the file is in place.
        _cache = lists;
    }
}
