// Stand-in for the mail server that AppuntamentiSync talks to: its SOAP web services
// svcOutlookAddin (contacts, calendar, notes, tasks) and svcUserAdmin (users), served with
// SoapCore on 127.0.0.1:8085, namespace http://tempuri.org/. Accounts come from accounts.txt
// beside it; items are kept in memory, per owner and kind, while it runs.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Xml.Serialization;
using SoapCore;

// Loads the accounts file once into a shared Accounts instance used by both services. Every
// operation checks the user name and password against it before doing anything else. Contacts,
// calendar items, notes and tasks are kept in memory per owner and kind, keyed by the
// Base64-decoded guid, and each stores a hash of its key=value lines that the Get and list
// operations return.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
string accountsFile = builder.Configuration["accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.txt");
builder.Services.AddSingleton(new Accounts(accountsFile));
builder.Services.AddSingleton<svcOutlookAddin>();
builder.Services.AddSingleton<svcUserAdmin>();
builder.Services.AddSoapCore();
var app = builder.Build();
((IApplicationBuilder)app).UseSoapEndpoint<svcOutlookAddin>("/Services/svcOutlookAddin.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
((IApplicationBuilder)app).UseSoapEndpoint<svcUserAdmin>("/Services/svcUserAdmin.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
app.Run(builder.Configuration["urls"] ?? "http://127.0.0.1:8085");

public record Account(string UserName, string Password, string FirstName, string LastName, bool IsSystemAdmin, bool IsDomainAdmin)
{
    public string Domain => UserName.Substring(UserName.IndexOf('@') + 1);
}

public class Accounts
{
    public readonly List<Account> List;

    public Accounts(string file)
    {
        List = File.ReadAllLines(file)
            .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
            .Select(line => line.Split(';'))
            .Select(f => new Account(f[0], f[1], f[2], f[3], bool.Parse(f[4]), bool.Parse(f[5])))
            .ToList();
    }

    // Null when the user name and password match an account, else why not.
    public string Check(string username, string password, out Account account)
    {
        account = List.FirstOrDefault(a => a.UserName.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (account == null) return "unknown user " + username;
        return account.Password == password ? null : "wrong password for " + username;
    }
}

[ServiceContract(Namespace = "http://tempuri.org/")]
public class svcOutlookAddin
{
    private class Item
    {
        public List<(string Key, string Val)> Pairs;
        public string Hash;
    }

    private static readonly string[] DateKeys = { "startDate", "endDate", "until" };
    private readonly ConcurrentDictionary<string, Dictionary<string, Item>> store = new();
    private readonly Accounts accounts;

    public svcOutlookAddin(Accounts accounts) { this.accounts = accounts; }

    [OperationContract] public GenericResult Login(string username, string password) => Fail<GenericResult>(username, password) ?? new GenericResult { Result = true, Message = "success" };

    [OperationContract] public GenericResult AddContactEx(string username, string password, string owner, ExItem item) => Add(username, password, owner, "contacts", item);
    [OperationContract] public GenericResult AddCalendarEx(string username, string password, string owner, ExItem item) => Add(username, password, owner, "calendar", item);
    [OperationContract] public GenericResult AddNoteEx(string username, string password, string owner, ExItem item) => Add(username, password, owner, "notes", item);
    [OperationContract] public GenericResult AddTaskEx(string username, string password, string owner, ExItem item) => Add(username, password, owner, "tasks", item);

    [OperationContract] public GenericResult DeleteContactEx(string username, string password, string owner, string guid) => Delete(username, password, owner, "contacts", guid);
    [OperationContract] public GenericResult DeleteCalendarEx(string username, string password, string owner, string guid) => Delete(username, password, owner, "calendar", guid);
    [OperationContract] public GenericResult DeleteNoteEx(string username, string password, string owner, string guid) => Delete(username, password, owner, "notes", guid);
    [OperationContract] public GenericResult DeleteTaskEx(string username, string password, string owner, string guid) => Delete(username, password, owner, "tasks", guid);

    [OperationContract] public GetContactResult GetContactEx(string username, string password, string owner, string guid) => Get<GetContactResult>(username, password, owner, "contacts", guid, (r, i) => r.ExContact = i);
    [OperationContract] public GetCalendarResult GetCalendarEx(string username, string password, string owner, string guid) => Get<GetCalendarResult>(username, password, owner, "calendar", guid, (r, i) => r.ExCalendar = i);
    [OperationContract] public GetNoteResult GetNoteEx(string username, string password, string owner, string guid) => Get<GetNoteResult>(username, password, owner, "notes", guid, (r, i) => r.ExNote = i);
    [OperationContract] public GetTaskResult GetTaskEx(string username, string password, string owner, string guid) => Get<GetTaskResult>(username, password, owner, "tasks", guid, (r, i) => r.ExTask = i);

    [OperationContract] public ContactListRequest RequestContactListEx(string username, string password, string owner) => List<ContactListRequest, ContactMetaInfo>(username, password, owner, "contacts", false, (r, l) => r.List = l);
    [OperationContract] public CalendarListRequest RequestCalendarListEx(string username, string password, string owner) => List<CalendarListRequest, CalendarMetaInfo>(username, password, owner, "calendar", false, (r, l) => r.List = l);
    [OperationContract] public NoteListRequest RequestNoteListEx(string username, string password, string owner) => List<NoteListRequest, NoteMetaInfo>(username, password, owner, "notes", true, (r, l) => r.List = l);
    [OperationContract] public TaskListRequest RequestTaskListEx(string username, string password, string owner) => List<TaskListRequest, TaskMetaInfo>(username, password, owner, "tasks", true, (r, l) => r.List = l);

    private T Fail<T>(string username, string password) where T : GenericResult, new()
    {
        string why = accounts.Check(username, password, out _);
        return why == null ? null : new T { Result = false, ResultCode = 1, Message = why };
    }

    private Dictionary<string, Item> Items(string owner, string kind) => store.GetOrAdd(owner.ToLowerInvariant() + "|" + kind, _ => new Dictionary<string, Item>());

    private static string Decode(string text) => Encoding.UTF8.GetString(Convert.FromBase64String(text));
    private static string Encode(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private GenericResult Add(string username, string password, string owner, string kind, ExItem item)
    {
        GenericResult fail = Fail<GenericResult>(username, password);
        if (fail != null) return fail;
        if (item?.key == null || item.val == null || item.key.Length != item.val.Length)
            return new GenericResult { ResultCode = 2, Message = "key and val must be arrays of the same length" };
        string guid = null;
        List<(string, string)> pairs = new();
        for (int i = 0; i < item.key.Length; i++)
        {
            if (item.key[i] == "guid") { guid = Decode(item.val[i]); continue; }
            string val = item.val[i];
            // Calendar dates arrive as "MM/dd/yyyy HH:mm" and are kept as "MM/dd/yyyy HH:mm:ss".
            if (kind == "calendar" && DateKeys.Contains(item.key[i])
                && DateTime.TryParse(Decode(val), CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out DateTime date))
                val = Encode(date.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            pairs.Add((item.key[i], val));
        }
        if (string.IsNullOrEmpty(guid))
            return new GenericResult { ResultCode = 3, Message = "the item has no guid" };
        string content = string.Join("\n", pairs.Select(p => p.Item1 + "=" + p.Item2));
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).Substring(0, 32).ToLowerInvariant();
        Dictionary<string, Item> items = Items(owner, kind);
        lock (items) items[guid] = new Item { Pairs = pairs, Hash = hash };
        return new GenericResult { Result = true, Message = "success" };
    }

    private GenericResult Delete(string username, string password, string owner, string kind, string guid)
    {
        GenericResult fail = Fail<GenericResult>(username, password);
        if (fail != null) return fail;
        Dictionary<string, Item> items = Items(owner, kind);
        lock (items)
            return items.Remove(guid ?? "")
                ? new GenericResult { Result = true, Message = "success" }
                : new GenericResult { ResultCode = 4, Message = "no item " + guid };
    }

    private T Get<T>(string username, string password, string owner, string kind, string guid, Action<T, ExItem> set) where T : GetResult, new()
    {
        T result = Fail<T>(username, password);
        if (result != null) return result;
        result = new T();
        Dictionary<string, Item> items = Items(owner, kind);
        Item item;
        lock (items) items.TryGetValue(guid ?? "", out item);
        if (item == null)
        {
            result.ResultCode = 4;
            result.Message = "no item " + guid;
            set(result, new ExItem());
            return result;
        }
        set(result, new ExItem
        {
            key = item.Pairs.Select(p => p.Key).Append("guid").ToArray(),
            val = item.Pairs.Select(p => p.Val).Append(guid).ToArray()
        });
        result.Hash = item.Hash;
        result.Result = true;
        result.Message = "success";
        return result;
    }

    // Notes and tasks list their guid and hash Base64-encoded.
    private T List<T, TMeta>(string username, string password, string owner, string kind, bool encoded, Action<T, TMeta[]> set)
        where T : GenericResult, new() where TMeta : MetaInfo, new()
    {
        T result = Fail<T>(username, password);
        if (result != null) return result;
        result = new T { Result = true, Message = "success" };
        Dictionary<string, Item> items = Items(owner, kind);
        lock (items)
            set(result, items.Select(i => new TMeta
            {
                Guid = encoded ? Encode(i.Key) : i.Key,
                Hash = encoded ? Encode(i.Value.Hash) : i.Value.Hash
            }).ToArray());
        return result;
    }
}

[ServiceContract(Namespace = "http://tempuri.org/")]
public class svcUserAdmin
{
    private readonly Accounts accounts;

    public svcUserAdmin(Accounts accounts) { this.accounts = accounts; }

    // A system admin, or an admin of that domain, gets the domain's users.
    [OperationContract]
    public UserInfoListResult GetUsers(string AuthUserName, string AuthPassword, string DomainName)
    {
        string why = accounts.Check(AuthUserName, AuthPassword, out Account admin);
        if (why == null && !admin.IsSystemAdmin && !(admin.IsDomainAdmin && admin.Domain.Equals(DomainName, StringComparison.OrdinalIgnoreCase)))
            why = AuthUserName + " is not an administrator of " + DomainName;
        if (why != null)
            return new UserInfoListResult { ResultCode = 1, Message = why, Users = new UserInfo[0] };
        return new UserInfoListResult
        {
            Result = true,
            Message = "success",
            Users = accounts.List.Where(a => a.Domain.Equals(DomainName, StringComparison.OrdinalIgnoreCase))
                .Select(a => new UserInfo { UserName = a.UserName, Password = a.Password, FirstName = a.FirstName, LastName = a.LastName, IsSystemAdmin = a.IsSystemAdmin, IsDomainAdmin = a.IsDomainAdmin })
                .ToArray()
        };
    }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class GenericResult
{
    public bool Result { get; set; }
    public int ResultCode { get; set; }
    public string Message { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class ExItem
{
    public string[] key { get; set; }
    public string[] val { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class GetResult : GenericResult
{
    public string Hash { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")] public class GetContactResult : GetResult { public ExItem ExContact { get; set; } }
[XmlType(Namespace = "http://tempuri.org/")] public class GetCalendarResult : GetResult { public ExItem ExCalendar { get; set; } }
[XmlType(Namespace = "http://tempuri.org/")] public class GetNoteResult : GetResult { public ExItem ExNote { get; set; } }
[XmlType(Namespace = "http://tempuri.org/")] public class GetTaskResult : GetResult { public ExItem ExTask { get; set; } }

[XmlType(Namespace = "http://tempuri.org/")]
public class MetaInfo
{
    public string Guid { get; set; }
    public string Hash { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")] public class ContactMetaInfo : MetaInfo { }
[XmlType(Namespace = "http://tempuri.org/")] public class CalendarMetaInfo : MetaInfo { }
[XmlType(Namespace = "http://tempuri.org/")] public class NoteMetaInfo : MetaInfo { }
[XmlType(Namespace = "http://tempuri.org/")] public class TaskMetaInfo : MetaInfo { }
[XmlType(Namespace = "http://tempuri.org/")] public class ContactListRequest : GenericResult { public ContactMetaInfo[] List { get; set; } }
[XmlType(Namespace = "http://tempuri.org/")] public class CalendarListRequest : GenericResult { public CalendarMetaInfo[] List { get; set; } }
[XmlType(Namespace = "http://tempuri.org/")] public class NoteListRequest : GenericResult { public NoteMetaInfo[] List { get; set; } }
[XmlType(Namespace = "http://tempuri.org/")] public class TaskListRequest : GenericResult { public TaskMetaInfo[] List { get; set; } }

[XmlType(Namespace = "http://tempuri.org/")]
public class UserInfoListResult : GenericResult
{
    public UserInfo[] Users { get; set; }
}

[XmlType(Namespace = "http://tempuri.org/")]
public class UserInfo
{
    public string UserName { get; set; }
    public string Password { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public bool IsSystemAdmin { get; set; }
    public bool IsDomainAdmin { get; set; }
}
