using LormeVio.Connector.MicroSip.Windows.Routing;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using Serilog;
using Serilog.Filters;

namespace LormeVio.Connector.MicroSip.Windows;

/// <summary>
/// The connector's start: the local API host on a loopback port, its services, the licence gate and
/// the running-url file that the ACT! plug-in and the app window read.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var app = CreateApp(args);
        if (app is null)
        {
            return 0;
        }

        await StartAsync(app, CancellationToken.None);
        await app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>
    /// Builds the host, or returns null for an "--autostart" launch while auto-start is off for
    /// this user.
    /// </summary>
    public static WebApplication? CreateApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // Auto-start launches from another working folder; Data and appsettings.json sit beside
            // the program.
            ContentRootPath = AppContext.BaseDirectory
        });

        var settingsFilePath = ConnectorStoragePaths.ResolveSettingsFilePath(builder.Configuration["ConnectorSite:SettingsFilePath"]);
        if (args.Any(AutoStartLaunch.IsArgument) && !AutoStartLaunch.IsEnabledForUser(settingsFilePath))
        {
            return null;
        }

        var url = BridgePortResolver.ResolveListenUrl(builder.Configuration["urls"] ?? builder.Configuration["ConnectorSite:Url"]);
        builder.WebHost.UseUrls(url);
        builder.Configuration["ConnectorSite:Url"] = url;

        var logDirectory = AudioWatchdogLogPaths.ResolveDirectory();
        builder.Services.AddSerilog(logger => logger
            .MinimumLevel.Information()
            .WriteTo.Logger(watchdog => watchdog
                .Filter.ByIncludingOnly(Matching.FromSource(AudioWatchdogLogPaths.SourceContext))
                .WriteTo.File(AudioWatchdogLogPaths.ResolveRollingPath(), rollingInterval: RollingInterval.Day))
            .WriteTo.Logger(connector => connector
                .Filter.ByExcluding(Matching.FromSource(AudioWatchdogLogPaths.SourceContext))
                .WriteTo.File(Path.Combine(logDirectory, "connector-.log"), rollingInterval: RollingInterval.Day)),
            writeToProviders: true);
        builder.Services.AddConnectorServices(builder.Configuration);

        EmbeddedBrowserBootstrap.EnsureBrowserEmulation();
        if (OperatingSystem.IsWindows())
        {
            LoopbackIntranetZoneService.EnsureLoopbackIsIntranet(message => Log.Warning("{Message}", message));
        }

        var app = builder.Build();
        app.UseMiddleware<LicenseGateMiddleware>();
        app.UseConnectorWebUi();
        app.MapConnectorRoutes();
        return app;
    }

    /// <summary>
    /// Loads settings, contacts, audio and the offline licence state before the host serves, then
    /// pins the listening URL in "connector-runtime.json".
    /// </summary>
    public static async Task StartAsync(WebApplication app, CancellationToken cancellationToken)
    {
        await app.Services.PrimeConnectorStateAsync(cancellationToken);
        await app.StartAsync(cancellationToken);
        BridgePortResolver.WriteRunningUrl(ConnectorStoragePaths.ResolveSharedDataRoot(), app.Urls.First());
    }
}
