// Stand-in for the product's portal (a server outside this repository): starts the loopback app of
// PortalStandInApp. Example: dotnet run --project stubs/PortalStandIn -- --port 7001
LormeVio.Stubs.PortalStandIn.PortalStandInApp.Build(args).Run();
