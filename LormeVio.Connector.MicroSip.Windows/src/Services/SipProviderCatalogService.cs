/*
 * Provides the SIP provider preset catalog. It reads a built-in JSON file under the content root's
 * Data folder and an optional custom JSON file, merges them by Id ignoring case, and sorts the
 * result. The merged list is cached for the life of the instance. GetAllAsync loads it once under
 * a semaphore, and GetByIdAsync searches the cached list. Nothing clears the cache, so edits to
 * either file show up only in a new instance.
 */
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public sealed class SipProviderCatalogService : ISipProviderCatalogService
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive property matching when
    /// reading the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private readonly ILogger<SipProviderCatalogService> _logger;
    private readonly string _builtInCatalogPath;
    private readonly string _customCatalogPath;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Stays null until a load succeeds; if loading throws, the next call tries again.
    /// </summary>
    private IReadOnlyCollection<SipProviderPreset>? _cachedPresets;

    public SipProviderCatalogService(
        IHostEnvironment hostEnvironment,
        ILogger<SipProviderCatalogService> logger)
    {
        _logger = logger;
        _builtInCatalogPath = Path.Combine(hostEnvironment.ContentRootPath, "Data", "sip-provider-presets.json");
        _customCatalogPath = ConnectorStoragePaths.ResolveCustomSipProviderCatalogPath();
    }

    public async Task<IReadOnlyCollection<SipProviderPreset>> GetAllAsync(CancellationToken cancellationToken)
    {
        // Lock-free fast path once the catalog is cached.
        if (_cachedPresets is not null)
        {
            return _cachedPresets;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Second check inside the lock: another caller may have finished loading while this
            // one waited.
            if (_cachedPresets is not null)
            {
                return _cachedPresets;
            }

            _cachedPresets = await LoadCatalogAsync(cancellationToken);
            return _cachedPresets;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<SipProviderPreset?> GetByIdAsync(string presetId, CancellationToken cancellationToken)
    {
        var presets = await GetAllAsync(cancellationToken);
        // The Id match ignores case; returns null when no preset matches.
        return presets.FirstOrDefault(item => string.Equals(item.Id, presetId, StringComparison.OrdinalIgnoreCase));
    }

    private async Task<IReadOnlyCollection<SipProviderPreset>> LoadCatalogAsync(CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, SipProviderPreset>(StringComparer.OrdinalIgnoreCase);

        foreach (var preset in await LoadFileAsync(_builtInCatalogPath, cancellationToken))
        {
            result[preset.Id] = preset;
        }

        foreach (var preset in await LoadFileAsync(_customCatalogPath, cancellationToken))
        {
            // The custom file is read second, so an Id like "abc" there replaces a built-in "ABC"
            // entry.
            result[preset.Id] = preset;
        }

        // Sorted by Category, then DisplayName, both ignoring case.
        var items = result.Values
            .OrderBy(item => item.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        _logger.LogInformation("Loaded {PresetCount} SIP provider presets from {BuiltInCatalogPath} and optional {CustomCatalogPath}.", items.Length, _builtInCatalogPath, _customCatalogPath);
        return items;
    }

    private static async Task<IReadOnlyCollection<SipProviderPreset>> LoadFileAsync(string path, CancellationToken cancellationToken)
    {
        // A missing file counts as an empty list, so either file may be absent; malformed JSON
        // throws and reaches the caller.
        if (!File.Exists(path))
        {
            return Array.Empty<SipProviderPreset>();
        }

        await using var stream = File.OpenRead(path);
        var presets = await JsonSerializer.DeserializeAsync<List<SipProviderPreset>>(stream, SerializerOptions, cancellationToken);
        // A JSON literal null deserializes to null and is turned into an empty list.
        return presets ?? new List<SipProviderPreset>();
    }
}
