/*
 * Exercises the connector's file-backed stores and several platform services, each test building
 * its own instances over paths inside a temporary folder that Dispose deletes. Route tests build a
 * WebApplication with AddConnectorServices, map the connector routes and drive requests through
 * RoutePipeline, reading back status and body. Store tests often write through one instance and
 * then read through a fresh one on the same path, so the assertion can only pass if the data
 * reached the file. SettingsStub feeds fixed ConnectorSettings to services that read settings, and
 * the Cleanup and Write helpers serve the retention test.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Connector.MicroSip.Windows.Options;
using LormeVio.Connector.MicroSip.Windows.Routing;
using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Contracts.Contacts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace LormeVio.Tests;

/// <summary>
/// The local stores (contacts, private contacts, ACT! history), autostart, the virtual audio
/// adapter and the audio retention cleanup, each with its files in a temp folder.
/// </summary>
public sealed class ConnectorStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own folder; the
    /// prefix only makes leftover folders recognisable.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lormevio-stores-").FullName;

    /// <summary>
    /// Runs after each test; recursive because tests create nested folders and files inside the
    /// root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Only name and number are set; the six other strings are empty and the flag is false, so
    /// lookups and comparisons depend on name and number alone.
    /// </summary>
    private static ContactDirectoryEntryResponse Contact(string name, string number)
        => new(name, number, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, false);

    [Fact]
    public async Task Private_contacts_are_created_changed_and_deleted_through_their_routes()
    {
        var builder = WebApplication.CreateBuilder();
        // Keeps the settings file that AddConnectorServices works with inside the temp folder.
        builder.Configuration["ConnectorSite:SettingsFilePath"] = Path.Combine(_root, "connector-settings.json");
        builder.Services.AddConnectorServices(builder.Configuration);
        // A folder that does not exist yet is created by the first write.
        var path = Path.Combine(_root, "nested", "private-contacts.json");
        // Registered after AddConnectorServices, so this instance on the nested path is the one
        // the routes resolve; for a single service the container returns the last registration.
        builder.Services.AddSingleton<IPrivateContactStore>(new PrivateContactStore(NullLogger<PrivateContactStore>.Instance, path));
        await using var app = builder.Build();
        // UseRouting before the mapping and UseEndpoints with an empty callback complete the
        // endpoint middleware, so requests sent through the pipeline reach the mapped routes.
        app.UseRouting();
        app.MapGroup("/api").MapConnectorMutationRoutes();
        app.UseEndpoints(_ => { });
        var pipeline = new RoutePipeline(app);
        Task<(HttpStatusCode Status, string Body)> Send(string method, string url, object? body = null) => pipeline.SendAsync(method, url, body);

        // A body without a name is rejected, and the body carries the validation text.
        Assert.Contains("Name ist Pflichtfeld", (await Send("POST", "/api/private-contacts", new { number = "+49301234" })).Body);
        // A name without a number is also a bad request, so both fields are required.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send("POST", "/api/private-contacts", new { name = "Ada" })).Status);

        // Surrounding spaces in the name are trimmed, and the server assigns a non-blank
        // ExternalId that the later PUT and DELETE use.
        var created = JsonSerializer.Deserialize<ContactDirectoryEntryResponse>(
            (await Send("POST", "/api/private-contacts", new { name = " Ada ", number = "+49301234" })).Body, JsonSerializerOptions.Web)!;
        Assert.Equal("Ada", created.Name);
        Assert.False(string.IsNullOrWhiteSpace(created.ExternalId));

        Assert.Equal(HttpStatusCode.OK, (await Send("PUT", $"/api/private-contacts/{created.ExternalId}", created with { ExternalId = "other", Mobile = "0170 1" })).Status);
        // A fresh store on the same path reads the file, which also proves that the missing nested
        // folder was created on write.
        var stored = Assert.Single(await new PrivateContactStore(NullLogger<PrivateContactStore>.Instance, path).GetAllAsync(CancellationToken.None));
        Assert.Equal((created.ExternalId, "0170 1"), (stored.ExternalId, stored.Mobile));

        Assert.Equal(HttpStatusCode.NoContent, (await Send("DELETE", $"/api/private-contacts/{created.ExternalId}")).Status);
        // The second delete of the same id finds nothing and answers 404 instead of succeeding
        // again.
        Assert.Equal(HttpStatusCode.NotFound, (await Send("DELETE", $"/api/private-contacts/{created.ExternalId}")).Status);
    }

    [Fact]
    public async Task Saved_local_contacts_are_found_by_phone_number()
    {
        var path = Path.Combine(_root, "local-contacts.json");
        // One number is stored in national format, the other in international format, to test
        // matching across formats.
        await new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, path)
            .SaveAsync([Contact("Ben", "030 1234567"), Contact("Cleo", "+49 89 7654321")], CancellationToken.None);

        // The private store points at a file that is never written, so matches can only come from
        // the local contacts.
        var lookup = new PhoneNumberLookupService(
            new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, path),
            new SettingsStub(new ConnectorSettings()),
            new PrivateContactStore(NullLogger<PrivateContactStore>.Instance, Path.Combine(_root, "private-contacts.json")));

        // The international form of the first stored number matches its national form with score
        // 100; Assert.Single also proves the second contact does not match.
        var match = Assert.Single(await lookup.LookupAsync("+49 30 1234567", CancellationToken.None));
        Assert.Equal(("Ben", 100), (match.Name, match.Score));
        // One search variant of an international number matches exactly, another only by its end.
        match = Assert.Single(await lookup.LookupAsync("+49 89 7654321", CancellationToken.None));
        Assert.Equal(("Cleo", 100), (match.Name, match.Score));
    }

    [Fact]
    public async Task Call_lists_survive_a_first_read_of_their_file_that_fails()
    {
        var path = Path.Combine(_root, "call-lists.json");
        // This instance writes the first list to the file, and the instance registered below has
        // not read it yet.
        await new CallListStore(path, NullLogger<CallListStore>.Instance).CreateAsync(
            new CallListCreateRequest("Montag", "manual", "", [new CallListItemInput("Ben", "030 1234567")]), CancellationToken.None);
        // A second store on the same path is handed to the routes, so their first read of the file
        // happens inside the request.
        await using var app = RoutePipeline.Connector(_root,
            services => services.AddSingleton<ICallListStore>(new CallListStore(path, NullLogger<CallListStore>.Instance)));
        var pipeline = new RoutePipeline(app);

        // FileShare.None holds an exclusive handle, so the store's first read fails and the
        // IOException reaches SendAsync.
        using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            await Assert.ThrowsAsync<IOException>(() => pipeline.SendAsync("GET", "/api/call-lists"));
        }
        var items = new[] { new { name = "Cleo", phoneNumber = "089 7654321" } };
        // After the handle is released, creating a list succeeds.
        Assert.Equal(HttpStatusCode.OK, (await pipeline.SendAsync("POST", "/api/call-lists", new { name = "Dienstag", items })).Status);

        // Both names come back in this order, so the failed first read did not leave an empty list
        // that the POST then wrote over the existing one.
        Assert.Equal(["Dienstag", "Montag"], JsonDocument.Parse((await pipeline.SendAsync("GET", "/api/call-lists")).Body)
            .RootElement.EnumerateArray().Select(list => list.GetProperty("name").GetString()));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public async Task Missing_or_corrupt_contact_file_reads_empty_and_is_replaced_on_save(string? content)
    {
        var path = Path.Combine(_root, "local-contacts.json");
        // A null case writes no file at all; the other two cases write invalid JSON and a JSON
        // null.
        if (content is not null)
        {
            await File.WriteAllTextAsync(path, content);
        }

        var store = new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, path);
        // In all three cases reading yields an empty list rather than an exception.
        Assert.Empty(await store.GetAsync(CancellationToken.None));

        await store.SaveAsync([Contact("Ben", "030 555")], CancellationToken.None);
        // A fresh instance reading the saved contact shows that the bad content was replaced with
        // a valid file.
        var reloaded = new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, path);
        Assert.Equal("Ben", Assert.Single(await reloaded.GetAsync(CancellationToken.None)).Name);
    }

    [Fact]
    public async Task Act_history_is_deduplicated_by_key()
    {
        var path = Path.Combine(_root, "act-call-history.json");
        var store = new ActCallHistoryStore(NullLogger<ActCallHistoryStore>.Instance, path);
        // The first record for the key stores outcome no-match with a context that carries the
        // phone number.
        await store.RememberAsync("call-1", "no-match", null, new ActHistoryQueueContext { PhoneNumber = "+4930" }, CancellationToken.None);
        await store.RememberAsync("call-1", "created", "h-7", null, CancellationToken.None);
        // The client gets a separate store on the same path, so its duplicate check reads what was
        // written to the file.
        var client = new ActFrameworkDirectoryClient(
            new SettingsStub(new ConnectorSettings()),
            new ActCallHistoryStore(NullLogger<ActCallHistoryStore>.Instance, path),
            NullLogger<ActFrameworkDirectoryClient>.Instance);

        // The spaces around the id are trimmed before the lookup, so this matches call-1 and is
        // skipped as a duplicate while still reporting success.
        var result = await client.CreateCallHistoryAsync(
            new ActCallHistoryRequest { ExternalCallId = " call-1 ", PhoneNumber = "+4930" },
            CancellationToken.None);

        Assert.True(result.Success);
        Assert.Equal("duplicate", result.Metadata!["historySkipped"]);
        var entry = Assert.Single(await store.GetQueueAsync(includeCompleted: false, CancellationToken.None));
        Assert.Equal(("created", "h-7", "+4930"), (entry.Outcome, entry.ActHistoryId, entry.Context!.PhoneNumber));
        // Completing a known key returns the updated entry; an unknown key returns null.
        Assert.True((await store.SetCompletionAsync("call-1", true, CancellationToken.None))!.Completed);
        Assert.Null(await store.SetCompletionAsync("call-2", true, CancellationToken.None));
        // Completed entries drop out when includeCompleted is false.
        Assert.Empty(await store.GetQueueAsync(includeCompleted: false, CancellationToken.None));
        // ClearAsync returns the number of removed entries (1 here), after which the key no longer
        // counts as processed.
        Assert.Equal(1, await store.ClearAsync(CancellationToken.None));
        Assert.False(await store.HasProcessedAsync("call-1", CancellationToken.None));
    }

    [Fact]
    public async Task Autostart_is_applied_on_save_and_answers_unavailable_off_windows()
    {
        // Returns early on Windows, so the test never changes the machine's real autostart
        // setting.
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        var autoStart = new WindowsAutoStartService(NullLogger<WindowsAutoStartService>.Instance);
        var settingsStore = new ConnectorSettingsStore(
            Options.Create(new MicroSipConnectorOptions()),
            Options.Create(new ConnectorSecurityOptions()),
            Options.Create(new ConnectorSiteOptions { SettingsFilePath = Path.Combine(_root, "connector-settings.json") }),
            autoStart,
            NullLogger<ConnectorSettingsStore>.Instance);

        // Saving with RunOnStartup set still succeeds and returns the flag even where autostart
        // cannot be applied.
        var saved = await settingsStore.SaveAsync(new ConnectorSettings { RunOnStartup = true }, CancellationToken.None);

        Assert.True(saved.RunOnStartup);
        Assert.False(autoStart.IsSupported);
        Assert.False(autoStart.IsEnabled());
        // A direct Apply off Windows throws PlatformNotSupportedException with the platform
        // message.
        Assert.Contains("nur unter Windows", Assert.Throws<PlatformNotSupportedException>(() => autoStart.Apply(true)).Message);
    }

    [Fact]
    public async Task Settings_that_jobs_read_survive_a_save_and_reload()
    {
        ConnectorSettingsStore Store() => new(Options.Create(new MicroSipConnectorOptions()), Options.Create(new ConnectorSecurityOptions()),
            Options.Create(new ConnectorSiteOptions { SettingsFilePath = Path.Combine(_root, "connector-settings.json") }),
            new WindowsAutoStartService(NullLogger<WindowsAutoStartService>.Instance), NullLogger<ConnectorSettingsStore>.Instance);

        await Store().SaveAsync(new ConnectorSettings
        {
            GoogleOAuthClientId = " g-client ", GoogleOAuthClientSecret = "g-secret", MicrosoftOAuthClientId = "m-client",
            MeetingRecordingDirectory = " /srv/meetings ", MeetingRecorderMicrophoneDeviceId = "mic-2", ActMeetingHistoryTypeId = 7,
            OfferCompanyName = "Müller Haustechnik GmbH", PhoneNumberFormatProfile = "e164",
            ContactSourceProfiles = [new ContactSourceProfile { Id = "p1", SourceType = "portal", Enabled = true }],
        }, CancellationToken.None);
        var loaded = await Store().GetAsync(CancellationToken.None);

        Assert.Equal(("g-client", "g-secret", "m-client"), (loaded.GoogleOAuthClientId, loaded.GoogleOAuthClientSecret, loaded.MicrosoftOAuthClientId));
        Assert.Equal(("/srv/meetings", "mic-2", 7), (loaded.MeetingRecordingDirectory, loaded.MeetingRecorderMicrophoneDeviceId, loaded.ActMeetingHistoryTypeId));
        Assert.Equal(("Müller Haustechnik GmbH", "e164", "p1"), (loaded.OfferCompanyName, loaded.PhoneNumberFormatProfile, loaded.ContactSourceProfiles.Single().Id));
    }

    [Theory]
    [InlineData(true, null, AutostartRepairAction.Requote)]
    [InlineData(true, @"C:\Program Files\LormeVio\LormeVio.ConnectorBridge.exe --autostart", AutostartRepairAction.Requote)]
    [InlineData(true, "\"c:\\program files\\lormevio\\LormeVio.ConnectorBridge.exe\" --AUTOSTART", AutostartRepairAction.Keep)]
    [InlineData(false, "\"C:\\old\\bridge.exe\" --autostart", AutostartRepairAction.Remove)]
    [InlineData(false, null, AutostartRepairAction.Keep)]
    public void Autostart_run_value_is_quoted_and_repaired(bool enable, string? existing, AutostartRepairAction expected)
    {
        const string Exe = @"C:\Program Files\LormeVio\LormeVio.ConnectorBridge.exe";
        // The executable path contains a space, so it is wrapped in quotes and the --autostart
        // flag is appended after one space.
        var command = WindowsAutoStartService.BuildRunCommand(Exe);

        Assert.Equal($"\"{Exe}\" --autostart", command);
        // Exe.Length + 3 skips the two quotes and the space, e.g. for a 10-character path the
        // slice starts at index 13, leaving only the flag.
        Assert.True(AutoStartLaunch.IsArgument(command[(Exe.Length + 3)..]));
        // Enabling with no value or an unquoted value means Requote; a quoted value that differs
        // only in letter case is kept; disabling removes any value and keeps an empty one.
        Assert.Equal(expected, WindowsAutoStartService.ResolveRepairAction(existing, command, enable));
    }

    [Fact]
    public async Task Adapter_status_lists_its_blockers_and_install_is_refused()
    {
        // Built over the real device catalog, with no driver project or driver files in the test
        // environment.
        var adapter = new VirtualAudioAdapterService(new AudioDeviceCatalogService(), NullLogger<VirtualAudioAdapterService>.Instance);

        var status = await adapter.GetStatusAsync(CancellationToken.None);
        var install = await adapter.InstallAsync(new VirtualAudioAdapterInstallRequest(), CancellationToken.None);

        // None of build-ready, install-ready or installed is reported.
        Assert.False(status.BuildReady || status.InstallReady || status.Installed);
        Assert.Contains(status.BuildBlockers, blocker => blocker.StartsWith("Treiberprojekt fehlt"));
        Assert.Contains(status.InstallBlockers, blocker => blocker.Contains(".sys"));
        Assert.False(install.Success);
        // The refused install's message contains every install blocker.
        Assert.All(status.InstallBlockers, blocker => Assert.Contains(blocker, install.Message));
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the only runtime blocker is the platform one.
            Assert.Contains("nur unter Windows", Assert.Single(status.RuntimeBlockers));
            Assert.False((await adapter.UninstallAsync(CancellationToken.None)).Success);
            // Called at start: off Windows it must pass without touching a device.
            await adapter.SyncLevelControlSettingsAsync(new ConnectorSettings(), CancellationToken.None);
        }
    }

    [Fact]
    public async Task Audio_retention_deletes_only_files_older_than_the_retention()
    {
        // The session folder sits one level below the meeting directory, so the cleanup has to
        // search subfolders.
        var session = Directory.CreateDirectory(Path.Combine(_root, "meetings", "2024-01-02_1000")).FullName;
        var calls = Directory.CreateDirectory(Path.Combine(_root, "calls")).FullName;
        // Ages are set around the five-day retention: ten days is expired, one day is not.
        var oldMeeting = Write(session, "old.wav", daysAgo: 10);
        var newMeeting = Write(session, "new.mp3", daysAgo: 1);
        var notes = Write(session, "notes.txt", daysAgo: 10);
        var oldCall = Write(calls, "call.mp3", daysAgo: 10);
        // An unreadable marker is replaced.
        await File.WriteAllTextAsync(Path.Combine(session, AudioRetentionCleanupService.MarkerFileName), "{ broken");
        var settings = new ConnectorSettings
        {
            AudioRetentionDays = 5,
            MeetingRecordingDirectory = Path.Combine(_root, "meetings"),
            CallRecordingDirectory = calls
        };

        var result = await Cleanup(settings).RunAsync(CancellationToken.None);

        // The result record is compared whole, so any change in its counts fails the test.
        Assert.Equal(new AudioCleanupRunResult(true, 5, 1, 0, 1), result);
        Assert.False(File.Exists(oldMeeting) || File.Exists(oldCall));
        // The ten-day-old text file survives, so only audio files are removed by age.
        Assert.True(File.Exists(newMeeting) && File.Exists(notes));
        // The broken marker was rewritten as valid JSON that lists only the file deleted from this
        // session.
        var marker = JsonSerializer.Deserialize<AudioCleanupMarker>(
            await File.ReadAllTextAsync(Path.Combine(session, AudioRetentionCleanupService.MarkerFileName)),
            JsonSerializerOptions.Web)!;
        Assert.Equal("old.wav", Assert.Single(marker.DeletedFiles).FileName);

        // Missing folders delete nothing; zero days turns the cleanup off.
        Directory.Delete(Path.Combine(_root, "meetings"), recursive: true);
        Directory.Delete(calls, recursive: true);
        // With both folders gone the run still succeeds and deletes nothing.
        Assert.Equal(new AudioCleanupRunResult(true, 5, 0, 0, 0), await Cleanup(settings).RunAsync(CancellationToken.None));
        // ConnectorSettings is a record, so with copies it; zero retention days reports the
        // cleanup as disabled.
        Assert.False((await Cleanup(settings with { AudioRetentionDays = 0 }).RunAsync(CancellationToken.None)).Enabled);
    }

    /// <summary>
    /// Each call builds a fresh service whose settings come from SettingsStub.
    /// </summary>
    private static AudioRetentionCleanupService Cleanup(ConnectorSettings settings)
        => new(new SettingsStub(settings), new TranscriptionCacheStore(NullLogger<TranscriptionCacheStore>.Instance), NullLogger<AudioRetentionCleanupService>.Instance);

    private static string Write(string folder, string name, int daysAgo)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, name);
        // Moves the last-write time back so the retention test can age files without waiting.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysAgo));
        return path;
    }
}
