namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// The central router: every connector route sits in one "/api" group.
/// </summary>
public static class ConnectorRouter
{
    public static RouteGroupBuilder MapConnectorRoutes(this IEndpointRouteBuilder endpoints)
    {
        var api = endpoints.MapGroup("/api");
        api.MapConnectorQueryRoutes();
        api.MapConnectorMutationRoutes();
        api.MapConnectorActionRoutes();
        api.MapConnectorHookRoutes();
        api.MapConnectorCallControlRoutes();
        api.MapConnectorLicenseRoutes();
        api.MapConnectorProvisioningRoutes();
        return api;
    }
}
