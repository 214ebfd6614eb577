using System.Text.Json;

namespace LormeVio.Connector.MicroSip.Windows.Startup;

/// <summary>
/// Reads the port the running bridge pinned in "connector-runtime.json" ({"port": N, "url": ...})
/// in the bridge data folder, the same way the CRM plug-in reads it: a port of 0 or less, a missing
/// or unreadable file all count as absent.
/// </summary>
public static class BridgePortResolver
{
    public const string RuntimeFileName = "connector-runtime.json";

    /// <summary>
    /// The loopback URL of the running bridge ("http://127.0.0.1:N"), or null when none is pinned.
    /// </summary>
    public static string? TryReadRunningUrl(string bridgeDataDirectory)
    {
        try
        {
            var path = Path.Combine(bridgeDataDirectory, RuntimeFileName);
            if (!File.Exists(path))
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("port", out var portElement)
                   && portElement.TryGetInt32(out var port)
                   && port is > 0 and <= 65535
                ? $"http://127.0.0.1:{port}"
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }
}
