// Stand-in for the product's portal: what the stand-in holds (contact directory, users, client
// info, AI, compliance and provisioning settings) and what the connector sent it (call events,
// activities, contact history, recordings, feedback, terms, quota registrations). Kept in memory
// and, with --data-file, in a JSON file that is read at start and rewritten after each change.
using System.Text.Json;
using LormeVio.Contracts.Activities;
using LormeVio.Contracts.Ai;
using LormeVio.Contracts.Calls;
using LormeVio.Contracts.Compliance;
using LormeVio.Contracts.Contacts;

namespace LormeVio.Stubs.PortalStandIn;

public sealed record PortalUser(string Id, string Email, string DisplayName);

public sealed record PortalClientInfo(
    string? TenantId, string? ClientId, string? Source, string? DownloadUrl, string? DownloadPath, string? Filename,
    long? SizeBytes, DateTimeOffset? UploadedAt, string? ContentType);

public sealed record PortalSipAccount(
    string ProfileId, int AccountId, string SipServer, string SipDomain, string SipUsername,
    string SipAuthId, string SipDisplayName, string SipTransport);

public sealed record PortalMicroSipRelease(string Version, string ReleaseNotes, DateTimeOffset PublishedAt);

public sealed record PortalProvisioning(string Version, bool WizardCompleted, IReadOnlyList<PortalSipAccount> SipAccounts);

public sealed class PortalPermissions
{
    public bool AllowContactSync { get; set; } = true;
    public bool AllowCallJournalSync { get; set; } = true;
    public bool AllowRecordingUpload { get; set; } = true;
    public bool AllowAiSettingsRead { get; set; } = true;
    public bool AllowMicroSipConfigRead { get; set; } = true;
}

public sealed record StoredRecording(
    string RecordingId, CallRecordingUploadRequest Request, string FileName, string ContentType,
    long FileSize, string Sha256, DateTimeOffset UploadedAt);

public sealed record QuotaRegistration(string ExternalRecordingId, int DurationSeconds, string DateKey, DateTimeOffset At);

public sealed class PortalData
{
    public int CustomerId { get; set; } = 1;
    public PortalPermissions Permissions { get; set; } = new();
    public List<ContactDirectoryEntryResponse> Contacts { get; set; } =
    [
        new("Anna Berger", "+4930123456", "+4930123456", "", "anna.berger@example.test", "Berger GmbH | Vertrieb",
            "portal-contact:1", "", true, new Dictionary<string, string> { ["portal"] = "1", ["outlook"] = "AAMk-1" }, 1),
        new("Berger GmbH", "+4930123400", "+4930123400", "", "info@example.test", "company",
            "portal-company:7", "", false, new Dictionary<string, string> { ["portal"] = "7" }, 7),
    ];
    public List<PortalUser> Users { get; set; } = [new("u1", "anna.berger@example.test", "Anna Berger")];
    public PortalClientInfo ClientInfo { get; set; } = new(null, null, "portal", null,
        "/downloads/LormeVioBridgeSetup.msi", "LormeVioBridgeSetup.msi", 1_048_576, DateTimeOffset.Parse("2026-01-05T08:00:00Z"), "application/x-msi");
    /// <summary>MistralBaseUrl is not read from here: the stand-in answers with --mistral-url.</summary>
    public UpsertTenantAiSettingsRequest Ai { get; set; } = new() { EnableRecordingTranscription = true, MistralApiKey = "standin-mistral-key" };
    public UpsertTenantComplianceSettingsRequest Compliance { get; set; } = new();
    public PortalProvisioning Provisioning { get; set; } = new("1", true,
        [new("portal-1001", 1, "127.0.0.1", "127.0.0.1", "1001", "1001", "Anna Berger", "udp")]);
    public PortalMicroSipRelease MicroSipRelease { get; set; } =
        new("3.22.1", "Stand-in-Paket: nur diese Versionshinweise.", DateTimeOffset.Parse("2026-01-05T08:00:00Z"));

    public List<CallEventRequest> CallEvents { get; set; } = [];
    public List<CreateActivityRequest> Activities { get; set; } = [];
    public List<CreateContactHistoryRequest> ContactHistory { get; set; } = [];
    public List<StoredRecording> Recordings { get; set; } = [];
    public List<JsonElement> Feedback { get; set; } = [];
    public List<JsonElement> TermsAcceptances { get; set; } = [];
    public List<QuotaRegistration> QuotaRegistrations { get; set; } = [];

    /// <summary>The bridge release the version feed offers; DownloadSize, when set, is announced instead of the installer's own.</summary>
    public sealed record BridgeReleaseData(string LatestVersion, bool Mandatory, string? ReleaseNotes, DateTimeOffset? PublishedAt, long? DownloadSize = null);

    public BridgeReleaseData BridgeRelease { get; set; } = new("1.1.0", false, "Stand-in-Release", DateTimeOffset.Parse("2026-02-02T08:00:00Z"));

    /// <summary>Screen captures uploaded to /stand-in/screen-captures.</summary>
    public List<StoredScreenCapture> ScreenCaptures { get; set; } = [];

    public sealed record StoredScreenCapture(string Kind, string FileName, string ContentType, long FileSize, string Sha256, DateTimeOffset UploadedAt);
}

public sealed class PortalStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string? _dataFile;
    private readonly PortalData _data;

    public PortalStore(string? dataFile)
    {
        _dataFile = string.IsNullOrWhiteSpace(dataFile) ? null : Path.GetFullPath(dataFile);
        _data = _dataFile is not null && File.Exists(_dataFile)
            ? JsonSerializer.Deserialize<PortalData>(File.ReadAllText(_dataFile), Json) ?? new PortalData()
            : new PortalData();
    }

    public T Read<T>(Func<PortalData, T> read)
    {
        lock (_gate)
        {
            return read(_data);
        }
    }

    /// <summary>Changes the data under the lock and writes the data file, if one is set.</summary>
    public T Write<T>(Func<PortalData, T> write)
    {
        lock (_gate)
        {
            var result = write(_data);
            if (_dataFile is not null)
            {
                File.WriteAllText(_dataFile, JsonSerializer.Serialize(_data, Json));
            }

            return result;
        }
    }
}
