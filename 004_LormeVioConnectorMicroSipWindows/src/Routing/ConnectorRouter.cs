namespace LormeVio.Connector.MicroSip.Windows.Routing;

/// <summary>
/// The central router: every connector route sits in one "/api" group.
/// </summary>
public static class ConnectorRouter
{
    public static RouteGroupBuilder MapConnectorRoutes(this IEndpointRouteBuilder endpoints)
    {
        var api = endpoints.MapGroup("/api");
        // pending: ConnectorAdministrationService api.MapConnectorQueryRoutes();
        // pending: ConnectorAdministrationService api.MapConnectorMutationRoutes();
        // pending: CallProtocolWindowService api.MapConnectorActionRoutes();
        // pending: ConnectorAdministrationService api.MapConnectorHookRoutes();
        api.MapConnectorCallControlRoutes();
        api.MapConnectorLicenseRoutes();
        api.MapConnectorProvisioningRoutes();
        return api;
    }
}
