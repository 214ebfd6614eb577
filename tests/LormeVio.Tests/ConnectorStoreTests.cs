using LormeVio.Connector.MicroSip.Windows.Services;
using LormeVio.Connector.MicroSip.Windows.Startup;
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LormeVio.Tests;

public sealed class ConnectorStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lormevio-stores-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
        {
            Directory.Delete(_root, recursive: true);
        }
    }

    private static ContactDirectoryEntryResponse Contact(string name, string number, string externalId = "")
        => new(name, number, string.Empty, string.Empty, string.Empty, string.Empty, externalId, string.Empty, false);

    [Fact]
    public async Task Private_contacts_are_created_changed_and_deleted()
    {
        // A folder that does not exist yet is created by the first write.
        var path = Path.Combine(_root, "nested", "private-contacts.json");
        var store = new PrivateContactStore(NullLogger<PrivateContactStore>.Instance, path);

        var created = await store.UpsertAsync(Contact(" Ada ", "+49301234"), CancellationToken.None);
        Assert.False(string.IsNullOrWhiteSpace(created.ExternalId));
        Assert.Equal("Ada", created.Name);

        await store.UpsertAsync(created with { Number = "+49309999" }, CancellationToken.None);
        var reloaded = new PrivateContactStore(NullLogger<PrivateContactStore>.Instance, path);
        var single = Assert.Single(await reloaded.GetAllAsync(CancellationToken.None));
        Assert.Equal("+49309999", single.Number);

        Assert.True(await reloaded.DeleteAsync(created.ExternalId.ToUpperInvariant(), CancellationToken.None));
        Assert.False(await reloaded.DeleteAsync(created.ExternalId, CancellationToken.None));
        Assert.Empty(await new PrivateContactStore(NullLogger<PrivateContactStore>.Instance, path).GetAllAsync(CancellationToken.None));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public async Task Missing_or_corrupt_contact_file_reads_empty_and_is_replaced_on_save(string? content)
    {
        var path = Path.Combine(_root, "local-contacts.json");
        if (content is not null)
        {
            Directory.CreateDirectory(_root);
            await File.WriteAllTextAsync(path, content);
        }

        var store = new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, path);
        Assert.Empty(await store.GetAsync(CancellationToken.None));

        await store.SaveAsync([Contact("Ben", "030 555")], CancellationToken.None);
        var reloaded = new LocalContactDirectoryStore(NullLogger<LocalContactDirectoryStore>.Instance, path);
        Assert.Equal("Ben", Assert.Single(await reloaded.GetAsync(CancellationToken.None)).Name);
    }

    [Theory]
    [InlineData(@"C:\Program Files\LormeVio\LormeVio.ConnectorBridge.exe", true, null, AutostartRepairAction.Requote)]
    [InlineData(@"C:\Program Files\LormeVio\LormeVio.ConnectorBridge.exe", true, @"C:\Program Files\LormeVio\LormeVio.ConnectorBridge.exe --autostart", AutostartRepairAction.Requote)]
    [InlineData(@"C:\Program Files\LormeVio\LormeVio.ConnectorBridge.exe", true, "\"c:\\program files\\lormevio\\LormeVio.ConnectorBridge.exe\" --AUTOSTART", AutostartRepairAction.Keep)]
    [InlineData(@"C:\Program Files\LormeVio\LormeVio.ConnectorBridge.exe", false, "\"C:\\old\\bridge.exe\" --autostart", AutostartRepairAction.Remove)]
    [InlineData(@"C:\Program Files\LormeVio\LormeVio.ConnectorBridge.exe", false, null, AutostartRepairAction.Keep)]
    public void Autostart_run_value_is_quoted_and_repaired(string exe, bool enable, string? existing, AutostartRepairAction expected)
    {
        var command = WindowsAutoStartService.BuildRunCommand(exe);

        Assert.Equal($"\"{exe}\" --autostart", command);
        Assert.Equal(expected, WindowsAutoStartService.ResolveRepairAction(existing, command, enable));
    }
}
