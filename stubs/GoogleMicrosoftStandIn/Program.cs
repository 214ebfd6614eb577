// Stand-in for Google's and Microsoft's sign-in services, their contact APIs and Google Custom
// Search (servers outside this repository): starts the loopback app of GoogleMicrosoftStandInApp.
// Example: dotnet run --project stubs/GoogleMicrosoftStandIn -- --port 7003
LormeVio.Stubs.GoogleMicrosoftStandIn.GoogleMicrosoftStandInApp.Build(args).Run();
