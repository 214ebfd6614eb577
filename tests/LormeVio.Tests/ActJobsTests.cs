/*
 * Runs the connector's ACT! clients, its user directory router and its phone record resolver as
 * the program registers them. They run against an in-process ACT! web API app and an SDK database
 * copied into a fresh temporary folder for each test. ActWebApiStandInFixture starts the web app
 * once per test class on a copy of its JSON data file, and its Store lets a test read back what a
 * client wrote. Each test builds its own service provider through Services, with a SettingsStub
 * standing in for the settings store, and resolves one client from it. Tests that need the SDK
 * through PowerShell put the repository's powershell.exe first on PATH for their duration; the
 * others reach the SDK in process.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Services.PhoneDirectory;
using LormeVio.Connector.MicroSip.Windows.Services.UserDirectory;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Stubs.ActWebApiStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

/// <summary>The ACT! web API stand-in, started in-process on a free loopback port on a copy of its data file.</summary>
public sealed class ActWebApiStandInFixture : IAsyncLifetime
{
    /// <summary>
    /// A fresh temporary folder is made for each fixture instance, but the file inside it exists
    /// only once InitializeAsync has copied it there. DisposeAsync removes the whole folder again.
    /// </summary>
    private readonly string _dataFile = Path.Combine(Directory.CreateTempSubdirectory("lormevio-actweb-").FullName, "act-web-data.json");
    /// <summary>
    /// Assigned in InitializeAsync, so Store and Settings work only after xUnit has initialised the
    /// fixture.
    /// </summary>
    private WebApplication _app = null!;

    /// <summary>
    /// Resolves the app's own store from its container, so tests can check what the web API
    /// persisted without sending another request.
    /// </summary>
    public ActWebStore Store => _app.Services.GetRequiredService<ActWebStore>();

    public async Task InitializeAsync()
    {
        // The app works on a copy, so writes made by tests never reach the data file in the output
        // folder. File.Copy does not overwrite, which is fine because the temporary folder is new.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "act-web-data.json"), _dataFile);
        // Port 0 lets the operating system choose a free loopback port, so parallel test runs
        // cannot collide. Logging is raised to Warning to keep request logs out of the test
        // output.
        _app = ActWebApiStandInApp.Build(["--port", "0", "--data-file", _dataFile, "--Logging:LogLevel:Default", "Warning"]);
        // The bound address appears in _app.Urls only after the app has started, and Settings
        // reads it from there.
        await _app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The app is disposed first, so it no longer holds the data file when its folder is
        // deleted.
        await _app.DisposeAsync();
        Directory.Delete(Path.GetDirectoryName(_dataFile)!, recursive: true);
    }

    /// <summary>
    /// The base URL is the first bound address with a slash appended. The password parameter lets a
    /// test ask for a failed login, as in Settings("wrong"), and callers change other fields with a
    /// with expression.
    /// </summary>
    public ConnectorSettings Settings(string password = "demo") => new()
    {
        ActWebApiBaseUrl = _app.Urls.First() + "/", ActWebApiDatabase = "Demo", ActWebApiUsername = "anna", ActWebApiPassword = password,
    };
}

/// <summary>
/// The ACT! jobs through the connector's own registration: the web API client against its stand-in,
/// the SDK client through the PowerShell bridge and in process against the SDK stand-in, the user
/// directories and the phone record resolver.
/// </summary>
public sealed class ActJobsTests(ActWebApiStandInFixture actWeb, PortalStandInFixture portal)
    : IClassFixture<ActWebApiStandInFixture>, IClassFixture<PortalStandInFixture>, IDisposable
{
    /// <summary>
    /// Found by walking up from the test output folder to the folder that holds LormeVio.sln.
    /// </summary>
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// The SDK assembly is taken from a folder named like the one directly above the test output
    /// folder, so it is built under the same folder name as the tests.
    /// </summary>
    private static readonly string SdkFolder = Path.Combine(Root, "stubs", "ActSdk", "Act.Framework", "bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48");
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own SDK database
    /// folder, which Dispose deletes.
    /// </summary>
    private readonly string _database = Directory.CreateTempSubdirectory("lormevio-actsdk-").FullName;

    public void Dispose() => Directory.Delete(_database, recursive: true);

    [Fact]
    public async Task Act_web_finds_a_contact_by_number_and_writes_its_call_history()
    {
        // Each test resolves from a new provider, so no client state carries over between tests.
        var client = Services(actWeb.Settings()).GetRequiredService<IActWebApiDirectoryClient>();

        // The search can return several entity types, so the assertion picks the only item whose
        // type is contact.
        var found = await client.SearchContactsByPhoneAsync("+49301234567", CancellationToken.None);
        var contact = Assert.Single(found.Items, item => item.EntityType == "contact");
        Assert.Equal(("Clara Hahn", "Berger Haustechnik GmbH"), (contact.Name, contact.CompanyName));

        // DurationSeconds is set to match the 95 seconds between StartTime and EndTime.
        var history = await client.CreateCallHistoryAsync(new ActWebHistoryCreateRequest
        {
            ContactId = contact.ExternalId!, Regarding = "Anruf erfolgt", Details = "Rückruf vereinbart",
            StartTime = DateTimeOffset.Now, EndTime = DateTimeOffset.Now.AddSeconds(95), DurationSeconds = 95, HistoryTypeId = "1",
        }, CancellationToken.None);

        Assert.True(history.Success, history.Message);
        // The history id comes back only in the result's metadata. Reading the store directly
        // proves that the history was persisted, and not just that the request succeeded.
        var stored = actWeb.Store.Read(d => d.Histories.Single(h => h.Id == history.Metadata!["actWebHistoryId"]));
        // CreatedBy has to be the user from Settings(), which shows the API records the logged-in
        // user on the history.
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
        // Only a company name was sent, yet the new contact carries a company id from the copied
        // data file. The name was therefore resolved to an existing company record.
        Assert.Equal((created.Metadata!["actWebContactId"], "Eva Lang", "7d0b3f7e-1c55-4a8e-9a51-2f7c1e0a0001"), (item.ExternalId, item.Name, item.LinkedCompanyId));
    }

    [Fact]
    public async Task Act_web_refuses_a_wrong_password_a_non_http_address_and_a_history_without_a_record()
    {
        // The client's own settings hold the right password. The overload of TestConnectionAsync
        // that takes settings tests other values without rebuilding the client.
        var client = Services(actWeb.Settings()).GetRequiredService<IActWebApiDirectoryClient>();

        var test = await client.TestConnectionAsync(actWeb.Settings("wrong"), CancellationToken.None);
        // An ftp address is refused before any request is sent, with the same message that a
        // missing address gets.
        var ftp = await client.TestConnectionAsync(actWeb.Settings() with { ActWebApiBaseUrl = "ftp://127.0.0.1/act" }, CancellationToken.None);
        // The request names neither a contact nor a company, so it is refused before any call is
        // made.
        var history = await client.CreateCallHistoryAsync(new ActWebHistoryCreateRequest { Regarding = "Anruf" }, CancellationToken.None);

        Assert.False(test.Success);
        // The login failure message wraps the HTTP 401 text that the web API returned.
        Assert.Equal("ACT! Web API-Anmeldung fehlgeschlagen: ACT! Web API antwortete mit HTTP 401: Benutzer, Kennwort oder Datenbank ist ungültig.", test.Message);
        Assert.Equal((false, "ACT! Web API-Adresse (ActWebApiBaseUrl) fehlt oder ist ungültig."), (ftp.Success, ftp.Message));
        // The parameterless overload uses the stored settings. It still succeeds, so the failed
        // tests above did not change those settings.
        Assert.True((await client.TestConnectionAsync(CancellationToken.None)).Success);
        Assert.Equal((false, "ACT! Web-Historie benötigt einen Kontakt oder eine Firma."), (history.Success, history.Message));
    }

    [Fact]
    public async Task Act_sdk_lists_users_and_groups_and_writes_a_history_through_the_powershell_bridge()
    {
        // The scope restores the previous PATH when the test ends, including when an assertion
        // throws.
        using var path = PowerShellOnPath();
        var client = Services(SdkSettings()).GetRequiredService<IActFrameworkDirectoryClient>();

        var users = await client.FetchUserListAsync(CancellationToken.None);
        // Assert.Single makes sure the search for wartung matches exactly one group.
        var group = Assert.Single((await client.FetchGroupListAsync("wartung", 10, CancellationToken.None)).Groups);
        var members = await client.FetchGroupMembersAsync(group.Id, CancellationToken.None);
        // Call builds an outgoing call with a new external id each time, so no two histories share
        // an id.
        var history = await client.CreateCallHistoryAsync(Call("+49 171 2345678"), CancellationToken.None);

        Assert.True(users.Success, users.Message);
        Assert.Equal(["anna", "ben"], users.Users.Select(user => user.UserName));
        Assert.Equal(("Wartungskunden", "Anna Müller"), (group.Name, Assert.Single(members.Items).Name));
        Assert.True(history.Success, history.Message);
        // The sdkTransport metadata shows which route reached the SDK. Regarding combines the
        // outcome text with the number as it was given.
        Assert.Equal(("powershell", "Anruf erfolgt +49 171 2345678"), (history.Metadata!["sdkTransport"], history.Metadata["actHistoryRegarding"]));
        // StoredHistory reads the copied Demo.xml, so this checks that the id returned is the one
        // written to disk.
        Assert.Equal(history.Metadata["actHistoryId"], StoredHistory().Attribute("id")!.Value);
    }

    [Fact]
    public async Task Act_sdk_finds_a_contact_and_writes_its_history_in_process_without_powershell()
    {
        var client = Services(SdkSettings()).GetRequiredService<IActFrameworkDirectoryClient>();

        var found = await client.LookupIncomingCallMatchAsync("+49309876543", CancellationToken.None);
        var history = await client.CreateCallHistoryAsync(Call("+49309876543"), CancellationToken.None);

        Assert.Equal(("dotnet", "Anna Müller"), (found.Metadata!["sdkTransport"], Assert.Single(found.Items).Name));
        Assert.True(history.Success, history.Message);
        var stored = StoredHistory();
        // The userId attribute must be the id of the SDK user that SdkSettings logs in as.
        Assert.Equal((history.Metadata!["actHistoryId"], "a1f0c2d4-0000-4000-8000-000000000001"), (stored.Attribute("id")!.Value, stored.Attribute("userId")!.Value));
        // The child elements after the first are the records the history is linked to: first the
        // contact, then its company.
        Assert.Equal(["Contact", "Company"], stored.Elements().Skip(1).Select(record => record.Name.LocalName));
    }

    [Fact]
    public async Task User_directory_router_answers_from_each_provider()
    {
        using var path = PowerShellOnPath();
        // With AllSettings("ben"), the web API login is ben, while the SDK login stays anna from
        // SdkSettings.
        var router = Services(AllSettings("ben")).GetRequiredService<UserDirectoryRouter>();

        var lists = new List<AssignableUserList>();
        // Every target name is routed to its own provider, and the lists keep the same order for
        // the asserts below.
        foreach (var target in new[] { "portal", "act-web", "act-local" })
        {
            lists.Add(await router.ListAsync(target, CancellationToken.None));
        }

        Assert.All(lists, list => Assert.True(list.Success, list.Message));
        Assert.Equal(["Anna Berger"], lists[0].Users.Select(user => user.DisplayName));
        // The current user on the act-web list follows the login set by AllSettings.
        Assert.Equal(("u-2", "Ben Vogel"), (lists[1].CurrentUserId, lists[1].Users.Single(user => user.IsCurrentUser).DisplayName));
        Assert.Equal(("a1f0c2d4-0000-4000-8000-000000000001", 2), (lists[2].CurrentUserId, lists[2].Users.Count));
    }

    [Fact]
    public async Task Portal_user_list_that_does_not_answer_in_time_falls_back_to_the_current_user()
    {
        // The listener accepts connections into its backlog but never answers, so the request
        // waits until the HttpClient timeout of 300 ms.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // The provider is built by hand so it gets the short-timeout HttpClient and a portal
        // address pointing at the silent listener. The permissions service still comes from the
        // normal registration.
        var provider = new PortalUserDirectoryProvider(new HttpClient { Timeout = TimeSpan.FromMilliseconds(300) },
            new SettingsStub(portal.Settings() with { PortalBaseUrl = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}" }),
            Services(portal.Settings()).GetRequiredService<IConnectorPermissionsService>(), NullLogger<PortalUserDirectoryProvider>.Instance);

        var list = await provider.ListUsersAsync(CancellationToken.None);

        // A timeout still counts as success: the message explains the fallback, and the list holds
        // only the current user.
        Assert.True(list.Success, list.Message);
        Assert.StartsWith("Portal-User-Endpoint nicht erreichbar", list.Message);
        Assert.True(Assert.Single(list.Users).IsCurrentUser);
    }

    [Fact]
    public async Task Phone_record_resolver_finds_the_contact_in_each_source()
    {
        using var path = PowerShellOnPath();
        var resolver = Services(AllSettings("anna")).GetRequiredService<IPhoneRecordResolver>();

        // Each source gets the number in a different notation, which shows that every resolver
        // normalises spaces and parentheses before matching.
        var inPortal = await resolver.ResolvePortalAsync("+4930123456", CancellationToken.None);
        var inActWeb = await resolver.ResolveActWebAsync("+49 30 1234567", CancellationToken.None);
        var inActLocal = await resolver.ResolveActLocalAsync("+49 (30) 987 6543", CancellationToken.None);
        // When no contact matches, the failure message repeats the number exactly as it was passed
        // in.
        var nowhere = await resolver.ResolveActLocalAsync("+49 89 0000000", CancellationToken.None);

        Assert.Equal((true, "contact", "portal-contact:1", "Anna Berger"), (inPortal.Success, inPortal.EntityType, inPortal.EntityId, inPortal.DisplayName));
        Assert.Equal((true, "5b8e2f10-7a44-4c9b-8e2d-3c1f0a0b0001", "Berger Haustechnik GmbH"), (inActWeb.Success, inActWeb.EntityId, inActWeb.CompanyName));
        Assert.Equal((true, "b7d3e5f1-0000-4000-8000-000000000001", "Müller Haustechnik GmbH"), (inActLocal.Success, inActLocal.EntityId, inActLocal.CompanyName));
        Assert.Equal((false, "Kein passender ACT!-Treffer für +49 89 0000000 gefunden."), (nowhere.Success, nowhere.Message));
    }

    /// <summary>
    /// Builds an outgoing call that was answered, lasted 95 seconds and came from MicroSIP. Its new
    /// Guid keeps external call ids distinct.
    /// </summary>
    private static ActCallHistoryRequest Call(string phoneNumber) => new()
    {
        ExternalCallId = Guid.NewGuid().ToString(), EntryKind = "call", PhoneNumber = phoneNumber, Direction = "out",
        StartedAt = DateTimeOffset.Now, AnsweredAt = DateTimeOffset.Now, DurationSeconds = 95, Source = "MicroSIP",
    };

    /// <summary>
    /// Uses this test's own database folder.
    /// </summary>
    private ConnectorSettings SdkSettings() => SdkSettings(_database);

    /// <summary>Settings pointing at a copy of the SDK stand-in's database "Demo" in the given folder.</summary>
    internal static ConnectorSettings SdkSettings(string database)
    {
        // Both database files are copied again with overwrite on each call. Calling it again
        // therefore resets any history written to this folder, for example when AllSettings calls
        // it after SdkSettings.
        foreach (var file in new[] { "Demo.pad", "Demo.xml" })
        {
            File.Copy(Path.Combine(SdkFolder, "Data", file), Path.Combine(database, file), overwrite: true);
        }

        // Only the SDK fields are set, and every other setting keeps its default.
        return new ConnectorSettings
        {
            ActSdkAssemblyPath = Path.Combine(SdkFolder, "Act.Framework.dll"), ActPadFilePath = Path.Combine(database, "Demo.pad"),
            ActSdkUsername = "anna", ActSdkPassword = "demo",
        };
    }

    /// <summary>Settings pointing at the portal, the ACT! web API (as the given user) and the SDK stand-ins.</summary>
    private ConnectorSettings AllSettings(string actWebUser) => SdkSettings() with
    {
        PortalBaseUrl = portal.BaseUrl, ApiKey = "key-1", TenantIdentifier = "T1", ActWebApiBaseUrl = actWeb.Settings().ActWebApiBaseUrl,
        ActWebApiDatabase = "Demo", ActWebApiUsername = actWebUser, ActWebApiPassword = "demo",
    };

    /// <summary>
    /// Passes only if exactly one history element is present, so the copied database must hold none
    /// before the test writes its one.
    /// </summary>
    private XElement StoredHistory() => Assert.Single(XDocument.Load(Path.Combine(_database, "Demo.xml")).Root!.Element("Histories")!.Elements());

    /// <summary>Puts the powershell.exe stand-in first on PATH until disposed.</summary>
    internal static PathScope PowerShellOnPath() => new(Path.Combine(Root, "stubs", "PowerShell") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    /// <summary>
    /// Changes the process-wide PATH, so every child process started while the scope is alive, such
    /// as the PowerShell bridge, sees the new value.
    /// </summary>
    internal sealed class PathScope : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so this captures PATH before the
        /// constructor replaces it.
        /// </summary>
        private readonly string? _previous = Environment.GetEnvironmentVariable("PATH");

        public PathScope(string path) => Environment.SetEnvironmentVariable("PATH", path);

        /// <summary>
        /// If PATH was unset before, setting null removes the variable again.
        /// </summary>
        public void Dispose() => Environment.SetEnvironmentVariable("PATH", _previous);
    }

    /// <summary>
    /// Trimming the trailing separator makes GetParent move one real folder up, instead of only
    /// dropping the slash. If no folder up to the drive root holds the solution, GetParent returns
    /// null and the call throws.
    /// </summary>
    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "LormeVio.sln")) ? folder : FindRoot(Directory.GetParent(folder.TrimEnd(Path.DirectorySeparatorChar))!.FullName);

    /// <summary>The connector's own registration with the given settings in place of its settings file.</summary>
    private static ServiceProvider Services(ConnectorSettings settings)
    {
        // The connector's services need ILogger, so logging is added before the connector's
        // registration.
        var services = new ServiceCollection().AddLogging();
        // The configuration is empty, so nothing comes from a settings file or the environment.
        services.AddConnectorServices(new ConfigurationBuilder().Build());
        // Registered after AddConnectorServices, so resolving the store returns this stub rather
        // than any store registered earlier.
        services.AddSingleton<IConnectorSettingsStore>(new SettingsStub(settings));
        return services.BuildServiceProvider();
    }
}
