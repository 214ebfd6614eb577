/*
 * HTTP header names for the tenant identifier and connector API key.
 */
namespace LormeVio.Contracts.Routes;

public static class PortalHeaders
{
    public const string TenantId = "X-Tenant-Id";
    public const string ConnectorApiKey = "X-Connector-ApiKey";
}
