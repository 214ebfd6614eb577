/*
 * Runs the connector's real service registration against two in-process HTTP servers:
 * GoogleMicrosoftStandInApp for OAuth, contacts and web search, and the portal fixture for bridge
 * release data. Connector() points every ExternalServiceOptions address at the first server and
 * replaces the settings store with SettingsStub, so each test sets the connector's settings
 * directly. xUnit shares both class fixtures across the tests of the class, and the update tests
 * change the release the portal serves through SetRelease before each check.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Options;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.NumberResearch;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Stubs.GoogleMicrosoftStandIn;
using LormeVio.Stubs.PortalStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace LormeVio.Tests;

/// <summary>The Google/Microsoft stand-in, started in-process on a free loopback port.</summary>
public sealed class GoogleMicrosoftStandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, and only null before that.
    /// </summary>
    private WebApplication _app = null!;

    /// <summary>
    /// With port 0 the server binds a free port, so the real address is only known after
    /// StartAsync.
    /// </summary>
    public string BaseUrl => _app.Urls.First();

    public async Task InitializeAsync()
    {
        // Port 0 asks for any free port, and the Warning log level keeps the test output quiet.
        _app = GoogleMicrosoftStandInApp.Build(["--port", "0", "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>
/// Google and Microsoft contacts, the Google number research and the bridge's own update, through
/// the connector's own registration against the Google/Microsoft and portal stand-ins.
/// </summary>
public sealed class GoogleAndUpdateJobsTests(GoogleMicrosoftStandInFixture standIn, PortalStandInFixture portal)
    : IClassFixture<GoogleMicrosoftStandInFixture>, IClassFixture<PortalStandInFixture>
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Theory]
    [InlineData("google", "Clara Hofmann", "+49 30 2345678", "+49 171 2345678", "Hofmann KG", "people/c1")]
    [InlineData("microsoft", "Felix Maier", "+49 89 5678901", "+49 160 5678901", "Maier AG", "AAMk-m1")]
    public async Task Contacts_are_fetched_after_the_sign_in_and_after_a_token_refresh(
        string provider, string name, string phone, string mobile, string info, string id)
    {
        // Returns early on Windows, so the test only runs on other systems.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        await using var app = Connector(new ConnectorSettings());
        Func<Task<ConnectorActionResult>> signIn;
        Func<Task<ContactDirectoryFetchResult>> fetch;
        if (provider == "google")
        {
            var google = app.Services.GetRequiredService<GoogleContactsOAuthService>();
            signIn = () => google.AuthorizeAsync("standin-google-client", "standin-google-secret", None);
            fetch = () => google.FetchContactsAsync("standin-google-client", "standin-google-secret", 3, None);
        }
        else
        {
            var microsoft = app.Services.GetRequiredService<MicrosoftContactsOAuthService>();
            signIn = () => microsoft.AuthorizeAsync("standin-microsoft-client", None);
            fetch = () => microsoft.FetchContactsAsync("standin-microsoft-client", 3, None);
        }

        var beforeSignIn = await fetch();
        var started = await signIn();
        // No browser opens here: the address it would open is followed as a browser would, through
        // the stand-in's redirect to the connector's loopback callback.
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync(started.Metadata!["authorizeUrl"]);
        var fetched = await fetch();
        // The token file is named after the provider and lives under the shared data root.
        var tokenFile = Path.Combine(ConnectorStoragePaths.ResolveSharedDataRoot(), $"{provider}-contacts-token.json");
        var tokens = JsonNode.Parse(File.ReadAllText(tokenFile))!;
        // Moves the expiry an hour into the past so the next fetch has to refresh the token first.
        tokens["expires_at"] = DateTimeOffset.UtcNow.AddHours(-1);
        File.WriteAllText(tokenFile, tokens.ToJsonString());
        var afterRefresh = await fetch();

        Assert.False(beforeSignIn.Success);
        Assert.Contains("Konto ist nicht verbunden", beforeSignIn.Message);
        Assert.Contains("Der Browser konnte nicht geöffnet werden", started.Message);
        Assert.Contains("-Konto verbunden.", page);
        Assert.True(fetched.Success, fetched.Message);
        // Three contacts over two pages of the stand-in's page size of two.
        Assert.Equal(3, fetched.Contacts.Count);
        var first = fetched.Contacts.First();
        // Number and Phone both carry the landline, and the provider's contact id becomes
        // ExternalId.
        Assert.Equal((name, phone, phone, mobile, info, id), (first.Name, first.Number, first.Phone, first.Mobile, first.Info, first.ExternalId));
        Assert.True(afterRefresh.Success, afterRefresh.Message);
        // The token read before the expiry was changed differs from the one on disk now, so the
        // refresh wrote a new access token.
        Assert.NotEqual(tokens["access_token"]!.GetValue<string>(), JsonNode.Parse(File.ReadAllText(tokenFile))!["access_token"]!.GetValue<string>());
    }

    [Fact]
    public async Task Web_research_hits_reach_the_aggregator_and_a_missing_key_skips_the_search()
    {
        // The second connector has a search engine id but no API key.
        await using var withKey = Connector(new ConnectorSettings { NumberResearchApiKey = "standin-search-key", NumberResearchSearchEngineId = "standin-engine" });
        await using var withoutKey = Connector(new ConnectorSettings { NumberResearchSearchEngineId = "standin-engine" });

        var found = await withKey.Services.GetRequiredService<NumberResearchAggregator>().ResearchAsync("+49 30 1234567", None);
        var skipped = await withoutKey.Services.GetRequiredService<NumberResearchAggregator>().ResearchAsync("+49 30 1234567", None);

        Assert.Equal(("google", "2 Treffer."), (found.WebProvider, found.WebStatus));
        Assert.Equal("https://baeckerei-sommer.example.test/kontakt", found.WebHits[0].Url);
        // Without a key the search is skipped, reported by a status starting with that word, and
        // yields no hits.
        Assert.StartsWith("Übersprungen", skipped.WebStatus);
        Assert.Empty(skipped.WebHits);
    }

    [Fact]
    public async Task A_newer_bridge_version_is_offered_and_an_equal_one_is_not()
    {
        await using var app = Connector(portal.Settings());
        var update = app.Services.GetRequiredService<IBridgeUpdateService>();

        // A mandatory newer release drives the operational state to UpdateRequired.
        SetRelease("1.1.0", mandatory: true);
        var newer = await update.CheckForUpdateAsync(None);
        var newerState = update.GetOperationalState();
        // Sets the served release to the version the first check reported as current, so the
        // second check sees an equal version.
        SetRelease(newer.CurrentVersion);
        var equal = await update.CheckForUpdateAsync(None);

        Assert.True(newer.UpdateAvailable, newer.Message);
        Assert.StartsWith("Neue Bridge-Version 1.1.0 verfügbar", newer.Message);
        Assert.Equal(BridgeOperationalState.UpdateRequired, newerState);
        Assert.Equal((true, false), (equal.Success, equal.UpdateAvailable));
        // LastCheckResult holds the latest result, and the state returns to Current.
        Assert.Equal((BridgeOperationalState.Current, equal), (update.GetOperationalState(), update.LastCheckResult));
        Assert.NotNull(update.LastSuccessfulCheckAt);
    }

    [Fact]
    public async Task The_update_download_arrives_whole_and_a_mismatched_size_is_refused()
    {
        // Returns early on Windows, so no installer is actually launched.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        await using var app = Connector(portal.Settings());
        var update = app.Services.GetRequiredService<IBridgeUpdateService>();
        var progress = new List<UpdateDownloadProgress>();

        SetRelease("1.1.0");
        var downloaded = await update.DownloadAndLaunchUpdateAsync(None, new Collect(progress));
        var feed = update.LastCheckResult.VersionInfo!;
        var installer = File.ReadAllBytes(downloaded.Metadata!["installerPath"]);
        // Advertises one byte more than the real file, so the size check must fail.
        SetRelease("1.1.0", downloadSize: feed.DownloadSize + 1);
        var refused = await update.DownloadAndLaunchUpdateAsync(None, new Collect([]));

        Assert.Contains("nur unter Windows", downloaded.Message);
        // The file's length and uppercase hex SHA-256 must equal what the release feed announced.
        Assert.Equal((feed.DownloadSize, feed.DownloadSha256), ((long?)installer.Length, Convert.ToHexString(SHA256.HashData(installer))));
        // The last progress report has received bytes equal to the total.
        Assert.Equal(new UpdateDownloadProgress(installer.Length, installer.Length), progress[^1]);
        Assert.False(refused.Success);
        Assert.StartsWith("Download des Updates unvollständig", refused.Message);
        // After the refused download the file at the first download's path no longer exists.
        Assert.False(File.Exists(downloaded.Metadata["installerPath"]));
    }

    /// <summary>The connector's own registration, with the settings given and the Google/Microsoft addresses on the stand-in.</summary>
    private WebApplication Connector(ConnectorSettings settings)
    {
        var builder = WebApplication.CreateBuilder();
        // Removes the logging providers so the connector writes no log output during tests.
        builder.Logging.ClearProviders();
        // Every property of ExternalServiceOptions receives the same base URL, so all external
        // calls go to the in-process server.
        foreach (var property in typeof(ExternalServiceOptions).GetProperties())
        {
            builder.Configuration[$"{ExternalServiceOptions.SectionName}:{property.Name}"] = standIn.BaseUrl;
        }

        builder.Services.AddConnectorServices(builder.Configuration);
        // Registered after AddConnectorServices, so this settings stub is the one the services
        // resolve.
        builder.Services.AddSingleton<IConnectorSettingsStore>(new SettingsStub(settings));
        return builder.Build();
    }

    private void SetRelease(string version, bool mandatory = false, long? downloadSize = null) =>
        portal.Store.Write(d => d.BridgeRelease = d.BridgeRelease with { LatestVersion = version, Mandatory = mandatory, DownloadSize = downloadSize });

    private sealed class Collect(List<UpdateDownloadProgress> items) : IProgress<UpdateDownloadProgress>
    {
        /// <summary>
        /// Keeps every report in order, so tests can inspect the last one.
        /// </summary>
        public void Report(UpdateDownloadProgress value) => items.Add(value);
    }
}
