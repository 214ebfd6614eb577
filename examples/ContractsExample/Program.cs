using System.Text.Json;
using LormeVio.Contracts.Common;
using LormeVio.Contracts.Routes;

// Example: where the bridge listens, which portal route and headers a call event uses,
// and how an API answer looks on the wire.
Console.WriteLine($"Bridge: {BridgeDefaults.DefaultBaseUrl} (Ports {BridgeDefaults.DefaultPort}-{BridgeDefaults.MaxPort})");
Console.WriteLine($"Call events: POST {PortalRoutes.CallEvents} with {PortalHeaders.TenantId} and {PortalHeaders.ConnectorApiKey}");

var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
Console.WriteLine(JsonSerializer.Serialize(ApiResponse<string>.Ok("angenommen"), web));
Console.WriteLine(JsonSerializer.Serialize(ApiResponse.Fail("validation_error", "Telefonnummer fehlt.", "phoneNumber"), web));
