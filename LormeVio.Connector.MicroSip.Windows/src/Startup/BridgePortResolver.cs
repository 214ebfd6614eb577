using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LormeVio.Contracts.Routes;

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

    /// <summary>
    /// The loopback URL to listen on: the port of the configured URL, else the first free port from
    /// DefaultPort to MaxPort. The host is always 127.0.0.1.
    /// </summary>
    public static string ResolveListenUrl(string? configuredUrl)
    {
        if (!string.IsNullOrWhiteSpace(configuredUrl))
        {
            return $"http://127.0.0.1:{new Uri(configuredUrl.Split(';')[0].Trim()).Port}";
        }

        for (var port = BridgeDefaults.DefaultPort; port <= BridgeDefaults.MaxPort; port++)
        {
            if (IsPortFree(port))
            {
                return $"http://127.0.0.1:{port}";
            }
        }

        throw new InvalidOperationException(
            $"Kein freier Port zwischen {BridgeDefaults.DefaultPort} und {BridgeDefaults.MaxPort} auf 127.0.0.1.");
    }

    /// <summary>
    /// Pins the running bridge's port and URL in "connector-runtime.json" for the plug-in and the
    /// app window.
    /// </summary>
    public static void WriteRunningUrl(string bridgeDataDirectory, string url)
    {
        Directory.CreateDirectory(bridgeDataDirectory);
        File.WriteAllText(
            Path.Combine(bridgeDataDirectory, RuntimeFileName),
            JsonSerializer.Serialize(new { port = new Uri(url).Port, url }));
    }

    private static bool IsPortFree(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            listener.Stop();
        }
    }
}
