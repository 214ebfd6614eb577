using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Stubs.ActWebApiStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LormeVio.Tests;

/// <summary>The ACT! web API stand-in, started in-process on a free loopback port on a copy of its data file.</summary>
public sealed class ActWebApiStandInFixture : IAsyncLifetime
{
    private readonly string _dataFile = Path.Combine(Directory.CreateTempSubdirectory("lormevio-actweb-").FullName, "act-web-data.json");
    private WebApplication _app = null!;

    public ActWebStore Store => _app.Services.GetRequiredService<ActWebStore>();

    public async Task InitializeAsync()
    {
        File.Copy(Path.Combine(AppContext.BaseDirectory, "act-web-data.json"), _dataFile);
        _app = ActWebApiStandInApp.Build(["--port", "0", "--data-file", _dataFile, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        Directory.Delete(Path.GetDirectoryName(_dataFile)!, recursive: true);
    }

    public ConnectorSettings Settings(string password = "demo") => new()
    {
        ActWebApiBaseUrl = _app.Urls.First() + "/", ActWebApiDatabase = "Demo", ActWebApiUsername = "anna", ActWebApiPassword = password,
    };
}

/// <summary>
/// The ACT! jobs through the connector's own registration: the web API client against its stand-in.
/// </summary>
public sealed class ActJobsTests(ActWebApiStandInFixture actWeb) : IClassFixture<ActWebApiStandInFixture>
{
    [Fact]
    public async Task Act_web_finds_a_contact_by_number_and_writes_its_call_history()
    {
        var client = Services(actWeb.Settings()).GetRequiredService<IActWebApiDirectoryClient>();

        var found = await client.SearchContactsByPhoneAsync("+49301234567", CancellationToken.None);
        var contact = Assert.Single(found.Items, item => item.EntityType == "contact");
        Assert.Equal(("Clara Hahn", "Berger Haustechnik GmbH"), (contact.Name, contact.CompanyName));

        var history = await client.CreateCallHistoryAsync(new ActWebHistoryCreateRequest
        {
            ContactId = contact.ExternalId!, Regarding = "Anruf erfolgt", Details = "Rückruf vereinbart",
            StartTime = DateTimeOffset.Now, EndTime = DateTimeOffset.Now.AddSeconds(95), DurationSeconds = 95, HistoryTypeId = "1",
        }, CancellationToken.None);

        Assert.True(history.Success, history.Message);
        var stored = actWeb.Store.Read(d => d.Histories.Single(h => h.Id == history.Metadata!["actWebHistoryId"]));
        Assert.Equal(("Anruf erfolgt", contact.ExternalId, "anna"), (stored.Regarding, stored.Contacts.Single().Id, stored.CreatedBy));
    }

    [Fact]
    public async Task Act_web_creates_a_contact_that_is_then_found_by_its_number()
    {
        var client = Services(actWeb.Settings()).GetRequiredService<IActWebApiDirectoryClient>();

        var created = await client.CreateContactAsync(new ActWebContactCreateRequest
        {
            FirstName = "Eva", LastName = "Lang", Company = "Berger Haustechnik GmbH", MobilePhone = "+49 160 9988776",
        }, CancellationToken.None);
        var found = await client.SearchContactsByPhoneAsync("+491609988776", CancellationToken.None);

        Assert.True(created.Success, created.Message);
        var item = Assert.Single(found.Items);
        Assert.Equal((created.Metadata!["actWebContactId"], "Eva Lang", "7d0b3f7e-1c55-4a8e-9a51-2f7c1e0a0001"), (item.ExternalId, item.Name, item.LinkedCompanyId));
    }

    [Fact]
    public async Task Act_web_refuses_a_wrong_password_and_a_history_without_a_record()
    {
        var client = Services(actWeb.Settings()).GetRequiredService<IActWebApiDirectoryClient>();

        var test = await client.TestConnectionAsync(actWeb.Settings("wrong"), CancellationToken.None);
        var history = await client.CreateCallHistoryAsync(new ActWebHistoryCreateRequest { Regarding = "Anruf" }, CancellationToken.None);

        Assert.False(test.Success);
        Assert.Equal("ACT! Web API-Anmeldung fehlgeschlagen: ACT! Web API antwortete mit HTTP 401: Benutzer, Kennwort oder Datenbank ist ungültig.", test.Message);
        Assert.True((await client.TestConnectionAsync(CancellationToken.None)).Success);
        Assert.Equal((false, "ACT! Web-Historie benötigt einen Kontakt oder eine Firma."), (history.Success, history.Message));
    }

    /// <summary>The connector's own registration with the given settings in place of its settings file.</summary>
    private static ServiceProvider Services(ConnectorSettings settings)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddConnectorServices(new ConfigurationBuilder().Build());
        services.AddSingleton<IConnectorSettingsStore>(new SettingsStub(settings));
        return services.BuildServiceProvider();
    }
}
