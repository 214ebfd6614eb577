// Stand-in for the ACT! web API (a server outside this repository): starts the loopback app of
// ActWebApiStandInApp. Example: dotnet run --project stubs/ActWebApiStandIn -- --port 7004
LormeVio.Stubs.ActWebApiStandIn.ActWebApiStandInApp.Build(args).Run();
