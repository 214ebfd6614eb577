/*
 * Runs the MicroSIP-facing connector services from AddConnectorServices against a copy of the
 * MicroSipStandIn executable kept in a temporary folder for each test. InitializeAsync copies the
 * executable, puts the connector's settings file in that folder and saves the copy as
 * MicroSipExecutablePath. As a result, microsip.ini, Contacts.xml and the hook script are expected
 * beside it. The tests dial, start the executable with command arguments, read and write the ini,
 * parse Snom settings, sync contacts, check for updates and install a bundled zip. Wherever the
 * executable acts on its own schedule, they poll with EventuallyAsync. DisposeAsync stops any
 * running process before it deletes the folder.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The MicroSIP jobs through the connector's own registration, against a copy of the MicroSIP
/// stand-in (stubs/MicroSipStandIn, built with the tests) in a folder of each test's own.
/// </summary>
public sealed class MicroSipJobsTests(PortalStandInFixture portal) : IClassFixture<PortalStandInFixture>, IAsyncLifetime
{
    /// <summary>
    /// IAsyncLifetime runs once per class instance, and xUnit creates one instance per test, so
    /// every test works in its own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lormevio-microsip-").FullName;
    private WebApplication _app = null!;

    /// <summary>
    /// The executable's file name depends on the platform; either way it is one of the files that
    /// InitializeAsync copies.
    /// </summary>
    private string StandIn => Path.Combine(_folder, OperatingSystem.IsWindows() ? "MicroSipStandIn.exe" : "MicroSipStandIn");

    private T Service<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // Copies every file in the test output folder whose name starts with MicroSipStandIn, so
        // the copy runs from the temporary folder with those files beside it.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "MicroSipStandIn*"))
        {
            File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)));
        }

        var builder = WebApplication.CreateBuilder();
        // The settings file lives in the temporary folder, so each test starts from settings of
        // its own.
        builder.Configuration["ConnectorSite:SettingsFilePath"] = Path.Combine(_folder, "connector-settings.json");
        // This is the connector's own URL; the hook script written by ApplyCurrentSettingsAsync
        // carries it, as the ini test checks.
        builder.Configuration["ConnectorSite:Url"] = "http://127.0.0.1:6061";
        builder.Logging.ClearProviders();
        builder.Services.AddConnectorServices(builder.Configuration);
        _app = builder.Build();
        // The settings store is resolved from the built app, so the executable path can only be
        // saved after Build.
        await SaveSettingsAsync(s => s with { MicroSipExecutablePath = StandIn, SipDomain = string.Empty });
    }

    public async Task DisposeAsync()
    {
        // Stops a MicroSipStandIn process left running by the test before its folder is deleted,
        // because Windows will not delete a running executable.
        await Service<IMicroSipProcessService>().StopIfRunningAsync(CancellationToken.None);
        await _app.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Dial_reaches_the_stand_in_with_the_sanitised_number_and_survives_a_restart()
    {
        var client = Service<IDesktopCallClientService>();
        var process = Service<IMicroSipProcessService>();

        // The number contains spaces, parentheses and a dash; only "+4930123456", the plus sign
        // and the digits, is expected to reach the call list.
        var dialled = await client.DialAsync(new DialCommand { PhoneNumber = "+49 (30) 123-456" }, CancellationToken.None);
        // The executable records the call on its own schedule, so the history is polled until an
        // entry appears.
        await EventuallyAsync(async () => (await process.GetCallHistoryAsync(CancellationToken.None)).Items.Count > 0);
        var call = (await process.GetCallHistoryAsync(CancellationToken.None)).Items.Single();

        Assert.True(dialled.Success, dialled.Message);
        Assert.Equal(("+4930123456", "Outbound", null), (call.PhoneNumber, call.Direction, call.EndedAt));
        Assert.True(await client.IsRunningAsync(CancellationToken.None));
        Assert.True(await process.IsCallInProgressAsync(CancellationToken.None));

        // After the restart the history must still hold the same CallId, now with EndedAt set.
        var restarted = await client.RestartAsync(CancellationToken.None);
        await EventuallyAsync(() => client.IsRunningAsync(CancellationToken.None));
        var history = await process.GetCallHistoryAsync(CancellationToken.None);

        Assert.True(restarted.Success, restarted.Message);
        Assert.Equal(call.CallId, Assert.Single(history.Items).CallId);
        Assert.NotNull(history.Items.Single().EndedAt);
        Assert.EndsWith("microsip.ini", history.ConfigurationPath);

        // With WindowsTapi as the preferred client, dialling and ReconnectAudioAsync on other
        // platforms answer with a message saying they work only on Windows.
        await SaveSettingsAsync(s => s with { PreferredCallClient = DesktopCallClientKinds.WindowsTapi });
        if (!OperatingSystem.IsWindows())
        {
            Assert.Contains("nur unter Windows", (await client.DialAsync(new DialCommand { PhoneNumber = "030 1234" }, CancellationToken.None)).Message);
            Assert.Contains("nur unter Windows", (await Service<IMicroSipCallControlService>().ReconnectAudioAsync(CancellationToken.None)).Message);
        }
    }

    [Fact]
    public async Task New_calls_are_captured_once()
    {
        var process = Service<IMicroSipProcessService>();
        // Given a plain number as its argument, the executable places an outbound call; the helper
        // returns once exactly one call is listed.
        await RunStandInAsync("0301112223", calls => calls.Count == 1);
        var hungUp = await Service<IMicroSipCallControlService>().HangUpAsync(CancellationToken.None);
        await EventuallyAsync(async () => (await process.GetCallHistoryAsync(CancellationToken.None)).Items.All(c => c.EndedAt is not null));
        Assert.True(hungUp.Success, hungUp.Message);
        // The /incoming: prefix makes the executable report an arriving call. Because a copy is
        // already running, this start passes the command to it, as RunStandInAsync describes.
        await RunStandInAsync("/incoming:089555", calls => calls.Count == 2);

        // The first capture returns both pending events, and the second returns none, so no event
        // is reported twice.
        var first = await process.CapturePendingEventsAsync(CancellationToken.None);
        var second = await process.CapturePendingEventsAsync(CancellationToken.None);

        // The ringing call is a call-start; the finished one is a call-ended.
        Assert.Equal([("call-start", "089555", "Inbound", false), ("call-ended", "0301112223", "Outbound", true)],
            first.Select(e => (e.EventType, e.PhoneNumber, e.Direction, e.CompletedAt is not null)));
        Assert.Empty(second);
    }

    [Fact]
    public async Task Ini_with_two_accounts_is_read_and_written_back_with_the_settings()
    {
        var ini = Path.Combine(_folder, "microsip.ini");
        // The lines are joined with CRLF, and the file holds three accounts, the third of which
        // has no username.
        File.WriteAllText(ini, string.Join("\r\n",
            "[Settings]", "accountId=2", "ringtone=bell.wav",
            "[Account1]", "label=Büro", "server=sipgate.de", "domain=sipgate.de", "username=1001", "password=geheim", "transport=UDP",
            "[Account2]", "label=Anlage", "server=pbx.example.test", "username=22", "authID=auth22", "srtp=1",
            "[Account3]", "label=ohne Benutzer", "server=pbx.example.test"));
        var configuration = Service<IMicroSipConfigurationService>();

        // Account3 has no username and is left out, so exactly two profiles come back.
        var snapshot = await configuration.TryReadProfilesAsync(CancellationToken.None);

        Assert.Equal(ini, snapshot.ConfigurationPath);
        // The first account maps to a named preset id and the second falls back to "custom", with
        // its label as the provider. The second has no password, so the projection turns a null
        // password into an empty string.
        Assert.Equal([("sipgate", "sipgate", "1001", "geheim"), ("custom", "Anlage", "22", "")],
            snapshot.Profiles.Select(p => (p.SipProviderPresetId, p.SipProvider, p.SipUsername, p.SipPassword ?? "")));
        // accountId=2 in the Settings section makes the second listed profile the active one.
        Assert.Equal(snapshot.Profiles.Last().ProfileId, snapshot.ActiveProfileId);

        var recordings = Path.Combine(_folder, "recordings");
        await SaveSettingsAsync(s => s with
        {
            MicroSipProfiles = snapshot.Profiles,
            ActiveMicroSipProfileId = snapshot.Profiles.First().ProfileId,
            // The root fields mirror the active profile, as an import hands them over.
            SipServer = "sipgate.de", SipDomain = "sipgate.de", SipUsername = "1001", SipPassword = "geheim",
            EnableCallRecording = true,
            CallRecordingDirectory = recordings,
            CallRecordingFormat = "wav",
            DisableMicroSipOwnUpdateCheck = true,
        });
        // Rewrites microsip.ini from the settings saved just above.
        var applied = await configuration.ApplyCurrentSettingsAsync(CancellationToken.None);
        // Ini reads the file back as UTF-16, so these lookups work only if the connector wrote the
        // file in that encoding.
        var written = Ini(ini);

        Assert.True(applied.Success, applied.Message);
        // Only the two saved profiles are written back, so the Account3 section is gone.
        Assert.Equal(["Settings", "Account1", "Account2"], written.Keys);
        // accountId becomes 1 because the first profile is now the active one. The ringtone is
        // carried over from the old file, and DisableMicroSipOwnUpdateCheck shows up as
        // updatesInterval=never.
        Assert.Equal(("1", "bell.wav", "never"), (written["Settings"]["accountId"], written["Settings"]["ringtone"], written["Settings"]["updatesInterval"]));
        // EnableCallRecording, CallRecordingDirectory and CallRecordingFormat end up as
        // autoRecording=1, recordingPath and recordingFormat.
        Assert.Equal((recordings, "wav", "1"), (written["Settings"]["recordingPath"], written["Settings"]["recordingFormat"], written["Settings"]["autoRecording"]));
        Assert.Equal(("1001", "geheim", "sipgate.de"), (written["Account1"]["username"], written["Account1"]["password"], written["Account1"]["proxy"]));
        // Account2 keeps authID and srtp from the imported profile.
        Assert.Equal(("22", "auth22", "1"), (written["Account2"]["username"], written["Account2"]["authID"], written["Account2"]["srtp"]));
        // Each hook command ends with the event name as its last space-separated argument.
        Assert.EndsWith("call-end", written["Settings"]["cmdCallEnd"]);
        // Only an arriving call is the hook's call-start; a dialled call that starts counts as answered.
        Assert.Equal(("call-start", "call-answer"), (written["Settings"]["cmdIncomingCall"].Split(' ')[^1], written["Settings"]["cmdCallStart"].Split(' ')[^1]));
        // The hook script's name depends on the platform, and the script posts to the hook route
        // under the connector URL set in InitializeAsync.
        Assert.Contains("http://127.0.0.1:6061/api/hooks/microsip",
            File.ReadAllText(Path.Combine(_folder, OperatingSystem.IsWindows() ? "lormevio-hook.cmd" : "lormevio-hook.sh")));
        // Applying the settings also creates the call recording folder.
        Assert.True(Directory.Exists(recordings));
    }

    [Fact]
    public void Snom_settings_are_imported_and_an_identity_without_host_is_rejected()
    {
        var parsed = SnomSettingsParser.Parse("""
            <settings><phone-settings>
              <user_name idx="1" perm="">1001</user_name><user_host idx="1" perm="">sipgate.de</user_host>
              <user_pass idx="1" perm="">geheim</user_pass><user_realname idx="1" perm="">Anna Berger</user_realname>
              <user_name idx="3" perm="">30</user_name><user_host idx="3" perm="">10.0.0.5</user_host><user_outbound idx="3" perm="">proxy.local</user_outbound>
              <language perm="">Deutsch</language>
            </phone-settings></settings>
            """);
        // This identity has a user name but no user_host, so no SIP identity can be built from it.
        var withoutHost = SnomSettingsParser.Parse("<settings><phone-settings><user_name idx=\"1\">1001</user_name></phone-settings></settings>");

        Assert.Null(parsed.Error);
        // Only identity 1 carries a user_pass, so one profile has a password.
        Assert.Equal(1, parsed.PasswordProfileCount);
        // idx 1 maps to a named preset, with user_realname as its display name. idx 3 has an IP
        // host, so it becomes "custom", named "Snom " plus its user name, with user_outbound as
        // its proxy. AccountId counts the profiles in order, 1 then 2, instead of copying idx.
        Assert.Equal([("sipgate", "Anna Berger", "sipgate.de", 1), ("custom", "Snom 30", "proxy.local", 2)],
            parsed.Snapshot!.Profiles.Select(p => (p.SipProviderPresetId, p.SipDisplayName, p.SipProxy, p.AccountId)));
        // The expected active id joins an import number, the preset id, the user name and the
        // host, with the host's dot turned into a dash.
        Assert.Equal("import-1-sipgate-1001-sipgate-de", parsed.Snapshot.ActiveProfileId);
        Assert.Null(withoutHost.Snapshot);
        Assert.Contains("keine SIP-Identität", withoutHost.Error);
    }

    [Fact]
    public async Task Contact_file_holds_the_selected_contacts()
    {
        // Places an ini containing only the Settings section next to the executable before the
        // sync runs.
        File.WriteAllText(Path.Combine(_folder, "microsip.ini"), "[Settings]\r\n");
        // Starts from the fixture's portal settings rather than the stored ones, so
        // MicroSipExecutablePath has to be set again here.
        await SaveSettingsAsync(s => portal.Settings() with
        {
            MicroSipExecutablePath = StandIn, ContactSyncDirectorySource = "portal", ContactSyncQuery = "Berger",
        });

        var result = await Service<IMicroSipContactSyncService>().SyncAsync(CancellationToken.None);
        var settings = await Service<IConnectorSettingsStore>().GetAsync(CancellationToken.None);

        Assert.True(result.Success, result.Message);
        // Both the shared contacts file and the Contacts.xml in the executable's folder must hold
        // the same two entries, in this order.
        foreach (var file in new[] { ConnectorStoragePaths.ResolveSharedMicroSipContactsFilePath(), Path.Combine(_folder, "Contacts.xml") })
        {
            // The first contact is starred ("1") and the second is not ("0").
            Assert.Equal([("Anna Berger", "+4930123456", "1"), ("Berger GmbH", "+4930123400", "0")],
                XDocument.Load(file).Root!.Elements("contact").Select(c => ((string)c.Attribute("name")!, (string)c.Attribute("number")!, (string)c.Attribute("starred")!)));
        }

        // The sync writes its outcome back into the settings: success, two contacts, and portal as
        // the source.
        Assert.Equal((true, 2, "portal"), (settings.LastContactSyncSuccess, settings.LastContactSyncCount, settings.LastContactSyncSources));
    }

    [Fact]
    public async Task Update_from_the_feed_is_found_and_not_applied_during_a_call()
    {
        await SaveSettingsAsync(s => portal.Settings() with { MicroSipExecutablePath = StandIn });
        var updates = Service<IMicroSipUpdateService>();

        // The check leaves the feed's version in LastVersionInfo for the apply step.
        var check = await updates.CheckForUpdateAsync(CancellationToken.None);
        Assert.True(check.UpdateAvailable, check.Message);
        Assert.Equal("3.22.1", updates.LastVersionInfo?.LatestVersion);

        // Waits until at least one call in the history has no EndedAt, meaning a call is in
        // progress.
        await RunStandInAsync("0301234", calls => calls.Any(c => c.EndedAt is null));
        // While a call runs, applying the update fails with a message about the call, and no
        // release-notes.txt is written.
        var duringCall = await updates.DownloadAndApplyAsync(CancellationToken.None);
        Assert.False(duringCall.Success);
        Assert.Contains("Gesprächs", duringCall.Message);
        Assert.False(File.Exists(Path.Combine(_folder, "release-notes.txt")));

        // /hangupall ends every call, and the helper waits until every entry has EndedAt.
        await RunStandInAsync("/hangupall", calls => calls.All(c => c.EndedAt is not null));
        var applied = await updates.DownloadAndApplyAsync(CancellationToken.None);

        Assert.True(applied.Success, applied.Message);
        // Once applied, the update leaves its release notes beside the executable and MicroSIP
        // running again, with the maintenance flag cleared.
        Assert.StartsWith("MicroSIP 3.22.1", File.ReadAllText(Path.Combine(_folder, "release-notes.txt")));
        Assert.True(await Service<IMicroSipProcessService>().IsRunningAsync(CancellationToken.None));
        Assert.False(Service<IConnectorRuntimeState>().IsMicroSipMaintenance);
    }

    [Fact]
    public async Task Bundled_package_is_installed_into_the_managed_folder_and_installations_are_consolidated()
    {
        // The bundle folder sits in the test output folder, which every test shares, so the
        // finally block removes it.
        var bundle = Path.Combine(AppContext.BaseDirectory, "third-party", "microsip");
        Directory.CreateDirectory(bundle);
        try
        {
            // The zip has a single MicroSIP/microsip.exe entry whose content is just a short text.
            using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(bundle, "MicroSIP-3.22.1.zip"), System.IO.Compression.ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("MicroSIP/microsip.exe").Open()))
            {
                writer.Write("MicroSIP");
            }

            // With no executable configured, InstallPortableAsync unpacks the bundle into the
            // managed folder and saves that path as MicroSipExecutablePath.
            await SaveSettingsAsync(s => s with { MicroSipExecutablePath = string.Empty });
            var installed = await Service<MicroSipInstallerService>().InstallPortableAsync(CancellationToken.None);
            var managed = Path.Combine(MicroSipConfigurationService.ResolveManagedInstallDirectory(), "MicroSIP", "microsip.exe");

            Assert.True(installed.Success, installed.Message);
            Assert.Equal(managed, (await Service<IConnectorSettingsStore>().GetAsync(CancellationToken.None)).MicroSipExecutablePath);
            Assert.Contains("updatesInterval=never", File.ReadAllText(Path.Combine(Path.GetDirectoryName(managed)!, "microsip.ini")));

            // Pointing the settings back at the copied executable means two installations exist
            // for the scan to find.
            await SaveSettingsAsync(s => s with { MicroSipExecutablePath = StandIn });
            var configuration = Service<IMicroSipConfigurationService>();
            var found = await configuration.ScanInstallationsAsync(CancellationToken.None);
            var consolidated = await configuration.ConsolidateInstallationsAsync(CancellationToken.None);

            // The configured copy is listed first and the managed install second, and only the
            // managed install is flagged as managed.
            Assert.Equal([(StandIn, true, false), (managed, false, true)], found.Select(i => (i.ExecutablePath, i.IsConfigured, i.IsManaged)));
            Assert.True(consolidated.Success, consolidated.Message);
            // Consolidation keeps the configured executable and reports the managed one as the
            // only other installation; the configured copy's ini gets updatesInterval=never as
            // well.
            Assert.Equal((StandIn, managed), (consolidated.ExecutablePath, Assert.Single(consolidated.OtherInstallations)));
            Assert.Contains("updatesInterval=never", File.ReadAllText(Path.Combine(_folder, "microsip.ini")));
        }
        finally
        {
            // Runs even when an assertion fails, removing the third-party folder above the bundle
            // and the managed install folder.
            Directory.Delete(Path.GetDirectoryName(bundle)!, recursive: true);
            Directory.Delete(MicroSipConfigurationService.ResolveManagedInstallDirectory(), recursive: true);
        }
    }

    /// <summary>
    /// ConnectorSettings is changed through "with" expressions, so this helper reads the stored
    /// settings, applies the change to a copy and saves that copy.
    /// </summary>
    private async Task SaveSettingsAsync(Func<ConnectorSettings, ConnectorSettings> change)
    {
        var store = Service<IConnectorSettingsStore>();
        await store.SaveAsync(change(await store.GetAsync(CancellationToken.None)), CancellationToken.None);
    }

    /// <summary>
    /// Starts the stand-in as a user would (a later start hands its command to the running one)
    /// and waits until MicroSIP's call list shows the command's effect.
    /// </summary>
    private async Task RunStandInAsync(string command, Func<IReadOnlyCollection<MicroSipCallHistoryEntry>, bool> done)
    {
        // Disposing the Process object only releases its handle and does not end the started
        // program.
        using var started = Process.Start(new ProcessStartInfo(StandIn, command) { UseShellExecute = false })!;
        await EventuallyAsync(async () => done((await Service<IMicroSipProcessService>().GetCallHistoryAsync(CancellationToken.None)).Items));
    }

    /// <summary>
    /// Checks the condition up to 101 times, 100 ms apart, for about ten seconds in total. If
    /// attempt reaches 100 while the condition is still false, it throws a TimeoutException.
    /// </summary>
    internal static async Task EventuallyAsync(Func<Task<bool>> condition)
    {
        for (var attempt = 0; !await condition(); attempt++)
        {
            if (attempt == 100)
            {
                throw new TimeoutException();
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// A minimal ini reader: a line starting with [ opens a section, and every other non-empty line
    /// is split at its first =.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Ini(string path)
    {
        var sections = new Dictionary<string, Dictionary<string, string>>();
        var current = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(path, Encoding.Unicode).Where(l => l.Length > 0))
        {
            if (line.StartsWith('['))
            {
                // Assigns one new dictionary both to the section entry and to current, so the keys
                // that follow land in that section.
                sections[line.Trim('[', ']')] = current = [];
            }
            else
            {
                // Keys that come before the first section header go into a dictionary that is
                // never returned.
                current[line[..line.IndexOf('=')]] = line[(line.IndexOf('=') + 1)..];
            }
        }

        return sections;
    }
}
