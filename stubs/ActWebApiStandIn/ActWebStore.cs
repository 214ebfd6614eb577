// Stand-in for the ACT! web API: what it holds (its database name, users, contacts, companies,
// groups) and what the connector sent it (new contacts, histories). Read at start from the data
// file (--data-file, else act-web-data.json beside the program) and rewritten after each change.
using System.Text.Json;

namespace LormeVio.Stubs.ActWebApiStandIn;

public sealed record ActWebUser(string Id, string UserName, string Password, string FullName, string Email);

public sealed record ActWebContact(
    string Id, string FirstName, string LastName, string Company, string CompanyId,
    string BusinessPhone, string MobilePhone, string EmailAddress)
{
    public string FullName => $"{FirstName} {LastName}".Trim();
}

public sealed record ActWebCompany(string Id, string Name, string Phone);

public sealed record ActWebGroup(string Id, string Name, string Description, List<string> ContactIds);

public sealed record ActWebRecordRef(string Id);

public sealed record ActWebHistory(
    string Id, string Regarding, string Details, DateTimeOffset StartTime, DateTimeOffset EndTime,
    string HistoryTypeId, List<ActWebRecordRef> Contacts, List<ActWebRecordRef> Companies, string CreatedBy);

public sealed class ActWebData
{
    public string Database { get; set; } = string.Empty;
    public List<ActWebUser> Users { get; set; } = [];
    public List<ActWebContact> Contacts { get; set; } = [];
    public List<ActWebCompany> Companies { get; set; } = [];
    public List<ActWebGroup> Groups { get; set; } = [];
    public List<ActWebHistory> Histories { get; set; } = [];
}

public sealed class ActWebStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _dataFile;
    private readonly ActWebData _data;

    public ActWebStore(string? dataFile)
    {
        _dataFile = Path.GetFullPath(string.IsNullOrWhiteSpace(dataFile)
            ? Path.Combine(AppContext.BaseDirectory, "act-web-data.json")
            : dataFile);
        _data = JsonSerializer.Deserialize<ActWebData>(File.ReadAllText(_dataFile), Json) ?? new ActWebData();
    }

    public T Read<T>(Func<ActWebData, T> read)
    {
        lock (_gate)
        {
            return read(_data);
        }
    }

    /// <summary>Changes the data under the lock and rewrites the data file.</summary>
    public T Write<T>(Func<ActWebData, T> write)
    {
        lock (_gate)
        {
            var result = write(_data);
            File.WriteAllText(_dataFile, JsonSerializer.Serialize(_data, Json));
            return result;
        }
    }
}
