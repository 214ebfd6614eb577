/*
 * Builds the softphone's XML phone book from contacts and records the outcome of each sync.
 * SyncAsync reads every enabled contact-source profile through FetchAsync and
 * FetchFromSourceAsync, while SyncLocalAsync takes the local store as is. Both hand their contacts
 * to WriteAsync, which picks one number per contact, drops duplicate numbers, saves the file and
 * copies it when needed, then may restart the running softphone. The normal exits go through
 * FinishAsync, which stores the result in runtime state and in the persisted settings.
 */
using System.Xml.Linq;
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Contacts;
using Microsoft.Extensions.Logging;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Writes MicroSIP's phone book (Contacts.xml in the bridge folder, and beside MicroSIP's
/// configuration when that is elsewhere): SyncAsync from the contact sources the settings select,
/// SyncLocalAsync from the local contact store. MicroSIP reads the file when it starts, so it is
/// restarted only when asked and no call is in progress.
/// </summary>
public sealed class MicroSipContactSyncService(
    IConnectorSettingsStore settingsStore,
    IContactSourceProfileResolver profileResolver,
    IPortalEventPublisher portalEventPublisher,
    IActFrameworkDirectoryClient actFrameworkDirectoryClient,
    IActWebApiDirectoryClient actWebApiDirectoryClient,
    ILocalContactDirectoryStore localContactStore,
    IMicroSipProcessService processService,
    IConnectorRuntimeState runtimeState,
    ILogger<MicroSipContactSyncService> logger) : IMicroSipContactSyncService
{
    /// <summary>
    /// Profiles are read in the resolver's order, and earlier profiles win duplicate numbers later
    /// in WriteAsync. The sync fails only when every enabled profile fails. With two profiles where
    /// one returns 500 contacts under MaxItems 200 and the other fails, 200 contacts are written
    /// and the failure is appended to the message.
    /// </summary>
    public async Task<ConnectorActionResult> SyncAsync(CancellationToken cancellationToken, bool restartMicroSipIfRunning = false)
    {
        var profiles = (await profileResolver.GetEffectiveProfilesAsync(cancellationToken)).Where(p => p.Enabled).ToArray();
        if (profiles.Length == 0)
        {
            // With no enabled profile, the recorded sources string is empty and the count is 0.
            return await FinishAsync(ConnectorActionResult.Fail("Für den MicroSIP-Abgleich ist keine Kontaktquelle ausgewählt."), string.Empty, 0, cancellationToken);
        }

        var contacts = new List<ContactDirectoryEntryResponse>();
        var failures = new List<string>();
        foreach (var profile in profiles)
        {
            var fetched = await FetchAsync(profile, cancellationToken);
            if (fetched.Success)
            {
                // MaxItems is also sent as Take, and the result is trimmed again here in case a
                // source returns more.
                contacts.AddRange(fetched.Contacts.Take(profile.MaxItems));
            }
            else
            {
                failures.Add($"{profile.DisplayName}: {fetched.Message}");
            }
        }

        // This lists every enabled profile's source type, failed ones included, for example
        // "Portal,ActWebApi".
        var sources = string.Join(",", profiles.Select(p => p.SourceType));
        if (failures.Count == profiles.Length)
        {
            return await FinishAsync(ConnectorActionResult.Fail("Kontakte konnten nicht geladen werden. " + string.Join(" ", failures)), sources, 0, cancellationToken);
        }

        return await WriteAsync(contacts, sources, failures, restartMicroSipIfRunning, cancellationToken);
    }

    /// <summary>
    /// Local contacts have no profile limit and no failures, and they are recorded under the source
    /// name "local".
    /// </summary>
    public async Task<ConnectorActionResult> SyncLocalAsync(CancellationToken cancellationToken, bool restartMicroSipIfRunning = false) =>
        await WriteAsync(await localContactStore.GetAsync(cancellationToken), "local", [], restartMicroSipIfRunning, cancellationToken);

    private async Task<ContactDirectoryFetchResult> FetchAsync(ContactSourceProfile profile, CancellationToken cancellationToken)
    {
        // A blank query becomes "*" so that the source is asked for everything.
        var request = new ContactDirectoryFetchRequest
        {
            Query = string.IsNullOrWhiteSpace(profile.Query) ? "*" : profile.Query.Trim(),
            Take = profile.MaxItems,
        };
        try
        {
            // The optional "sourceToken" entry in the profile options selects the account for
            // portal-routed sources.
            return await FetchFromSourceAsync(
                profile.SourceType, profile.Options.TryGetValue("sourceToken", out var token) ? token : null, request,
                portalEventPublisher, actFrameworkDirectoryClient, actWebApiDirectoryClient, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Errors other than cancellation become a failed fetch, so one broken source does not
            // stop the others. Cancellation still propagates.
            logger.LogWarning(exception, "Kontaktquelle {Source} konnte nicht gelesen werden.", profile.SourceType);
            return ContactDirectoryFetchResult.Fail(exception.Message);
        }
    }

    /// <summary>
    /// Contacts of one source: the portal, Outlook or Google through the portal (by the source token,
    /// else the source's name), the ACT! SDK or the ACT! web API.
    /// </summary>
    internal static async Task<ContactDirectoryFetchResult> FetchFromSourceAsync(
        string source,
        string? sourceToken,
        ContactDirectoryFetchRequest request,
        IPortalEventPublisher portalEventPublisher,
        IActFrameworkDirectoryClient actFrameworkDirectoryClient,
        IActWebApiDirectoryClient actWebApiDirectoryClient,
        CancellationToken cancellationToken) => source switch
        {
            ContactDirectorySourceModes.Portal => await portalEventPublisher.FetchContactDirectoryAsync(request, cancellationToken),
            ContactDirectorySourceModes.Outlook or ContactDirectorySourceModes.Google => await portalEventPublisher.FetchContactDirectoryBySourceAsync(
                request, string.IsNullOrWhiteSpace(sourceToken) ? source : sourceToken, cancellationToken),
            ContactDirectorySourceModes.ActSdk => await actFrameworkDirectoryClient.FetchContactDirectoryAsync(request, cancellationToken),
            ContactDirectorySourceModes.ActWebApi => await actWebApiDirectoryClient.FetchContactDirectoryAsync(request, cancellationToken),
            _ => ContactDirectoryFetchResult.Fail($"Unbekannte Kontaktquelle '{source}'."),
        };

    /// <summary>
    /// Contacts without any non-blank number are dropped. A contact's number is the first non-blank
    /// of Number, Phone and Mobile, trimmed, so Number "" with Phone " 0301 " gives "0301".
    /// Contacts whose numbers sanitize to the same dial string collapse into the first one.
    /// </summary>
    private async Task<ConnectorActionResult> WriteAsync(
        IEnumerable<ContactDirectoryEntryResponse> contacts,
        string sources,
        IReadOnlyCollection<string> failures,
        bool restartMicroSipIfRunning,
        CancellationToken cancellationToken)
    {
        // One entry a number: the first source (by priority) wins.
        var entries = contacts
            .Select(contact => (Contact: contact, Number: new[] { contact.Number, contact.Phone, contact.Mobile }.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))?.Trim()))
            .Where(entry => entry.Number is not null)
            .DistinctBy(entry => MicroSipProcessService.SanitizePhoneNumberForDial(entry.Number))
            .ToArray();
        // Every contact element carries all attributes, with missing values written as empty
        // strings. Presence is always "0", and starred is "1" or "0".
        var document = new XDocument(new XElement("contacts", entries.Select(entry => new XElement("contact",
            new XAttribute("name", entry.Contact.Name ?? string.Empty),
            new XAttribute("number", entry.Number!),
            new XAttribute("phone", entry.Contact.Phone ?? string.Empty),
            new XAttribute("mobile", entry.Contact.Mobile ?? string.Empty),
            new XAttribute("email", entry.Contact.Email ?? string.Empty),
            new XAttribute("info", entry.Contact.Info ?? string.Empty),
            new XAttribute("id", entry.Contact.ExternalId ?? string.Empty),
            new XAttribute("presence", "0"),
            new XAttribute("starred", entry.Contact.Starred ? "1" : "0")))));

        var path = ConnectorStoragePaths.ResolveSharedMicroSipContactsFilePath();
        try
        {
            // The directory is created first so that Save does not fail on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            document.Save(path);
            var settings = await settingsStore.GetAsync(cancellationToken);
            // When the configuration path cannot be resolved, it falls back to the shared file
            // itself, so no copy is made.
            var microSipFolder = Path.GetDirectoryName(MicroSipConfigurationService.ResolveConfigurationPath(settings.MicroSipExecutablePath) ?? path)!;
            // The folders are compared case-insensitively, so the same folder written with
            // different casing is not copied onto itself.
            if (!string.Equals(microSipFolder, Path.GetDirectoryName(path), StringComparison.OrdinalIgnoreCase))
            {
                // The settings read also sits inside this try, so its I/O errors are reported the
                // same way as write errors.
                File.Copy(path, Path.Combine(microSipFolder, Path.GetFileName(path)), overwrite: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "MicroSIP-Kontaktdatei {Path} konnte nicht geschrieben werden.", path);
            // A failed write records count 0 and returns before any restart is tried.
            return await FinishAsync(ConnectorActionResult.Fail($"MicroSIP-Kontaktdatei konnte nicht geschrieben werden: {exception.Message}"), sources, 0, cancellationToken);
        }

        var message = $"{entries.Length} Kontakte nach MicroSIP geschrieben.";
        // Unreachable sources do not turn a partial sync into a failure. They are only appended to
        // the message.
        if (failures.Count > 0)
        {
            message += " Nicht erreichbar: " + string.Join(" ", failures);
        }

        // The call check and the restart happen only when a restart was asked for and the process
        // is already running.
        if (restartMicroSipIfRunning && await processService.IsRunningAsync(cancellationToken))
        {
            // During a call the restart is skipped and only a notice is appended. Otherwise the
            // restart's own message is appended.
            message += await processService.IsCallInProgressAsync(cancellationToken)
                ? " MicroSIP wird während des Gesprächs nicht neu gestartet."
                : " " + (await processService.RestartAsync(cancellationToken)).Message;
        }

        // contactsFile names the shared path, not the copy beside the configuration.
        return await FinishAsync(ConnectorActionResult.Ok(message, new Dictionary<string, string>
        {
            ["contactsFile"] = path,
            ["count"] = entries.Length.ToString(),
        }), sources, entries.Length, cancellationToken);
    }

    /// <summary>Keeps the outcome for the status view and in the settings (LastContactSync*).</summary>
    private async Task<ConnectorActionResult> FinishAsync(ConnectorActionResult result, string sources, int count, CancellationToken cancellationToken)
    {
        runtimeState.SetLastContactSync(result);
        var settings = await settingsStore.GetAsync(cancellationToken);
        // The settings are read again just before saving, and only the LastContactSync fields are
        // replaced. OccurredAt is stored in round-trip ("O") format.
        await settingsStore.SaveAsync(settings with
        {
            LastContactSyncAt = result.OccurredAt.ToString("O"),
            LastContactSyncSuccess = result.Success,
            LastContactSyncMessage = result.Message,
            LastContactSyncCount = count,
            LastContactSyncSources = sources,
        }, cancellationToken);
        return result;
    }
}
