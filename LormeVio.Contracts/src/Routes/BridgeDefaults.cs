/*
 * Default loopback port, the MaxPort bound, and a base URL that repeats DefaultPort literally.
 */
namespace LormeVio.Contracts.Routes;

public static class BridgeDefaults
{
    public const int DefaultPort = 6061;
    public const int MaxPort = 6080;
    public const string DefaultBaseUrl = "http://127.0.0.1:6061";
}
