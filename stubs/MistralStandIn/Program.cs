// Stand-in for the Mistral AI service (an outside server): starts the loopback app of
// MistralStandInApp. Example: dotnet run --project stubs/MistralStandIn -- --port 7002
LormeVio.Stubs.MistralStandIn.MistralStandInApp.Build(args).Run();
