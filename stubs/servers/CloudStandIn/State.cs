// Stands in for the servers' databases and mail/Telegram/push delivery: the state in memory with a JSON
// snapshot in the data folder, and an outbox log of what a person would otherwise receive.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudStandIn;

public sealed class Privacy { public bool Tokens { get; set; } public bool Calendar { get; set; } public bool Mail { get; set; } public long Revision { get; set; } public bool Connections { get; set; } }
public sealed class Telegram { public bool Enabled { get; set; } public string Time { get; set; } = "08:00"; public string Zone { get; set; } = "Europe/Moscow"; public string Revision { get; set; } = ""; public string? Chat { get; set; } public string? LinkToken { get; set; } public string? Digest { get; set; } }
public sealed class PushDevice { public bool Mail { get; set; } public bool Calendar { get; set; } public bool Security { get; set; } public bool SyncProblems { get; set; } public bool Updates { get; set; } public bool MailDetails { get; set; } public int CalendarEntries { get; set; } }

public sealed class Account
{
    public string Id { get; set; } = "";
    public string Email { get; set; } = "";
    public string? PasswordHash { get; set; }
    public string PasswordSalt { get; set; } = "";
    public string EncryptionSalt { get; set; } = "";
    public string? DataKey { get; set; }
    public bool Paid { get; set; }
    public string? Yandex { get; set; }
    public string? Vk { get; set; }
    public List<string> Devices { get; set; } = [];
    public Privacy Privacy { get; set; } = new();
    public long Revision { get; set; }
    public string? Document { get; set; }
    public string? LastRequestId { get; set; }
    public bool AccessEnabled { get; set; }
    public string? ApprovalKey { get; set; }
    public Telegram Telegram { get; set; } = new();
    public Dictionary<string, PushDevice> Push { get; set; } = [];
    public string UsageMonth { get; set; } = "";
    public long TranslatedChars { get; set; }
    public string UsageDay { get; set; } = "";
    public int AssistantRequests { get; set; }
}
public sealed class Session { public string Token { get; set; } = ""; public string Id { get; set; } = ""; public string UserId { get; set; } = ""; public string Device { get; set; } = ""; public string Ip { get; set; } = ""; public long Created { get; set; } public long LastSeen { get; set; } public long Expires { get; set; } }
public sealed class Challenge { public string Id { get; set; } = ""; public string Email { get; set; } = ""; public string Purpose { get; set; } = ""; public string Code { get; set; } = ""; public long Sent { get; set; } public long Expires { get; set; } public int Attempts { get; set; } }
public sealed class Flow { public string Id { get; set; } = ""; public string Kind { get; set; } = ""; public string? LinkUserId { get; set; } public string? Email { get; set; } public long Expires { get; set; } }
public sealed class DeviceFlow { public string Id { get; set; } = ""; public string Code { get; set; } = ""; public string Email { get; set; } = ""; public string SecretHash { get; set; } = ""; public string Challenge { get; set; } = ""; public string Device { get; set; } = ""; public string Ip { get; set; } = ""; public long Created { get; set; } public long Expires { get; set; } public string Status { get; set; } = "pending"; }
public sealed class MergeFlow { public string Id { get; set; } = ""; public string UserId { get; set; } = ""; public string OtherId { get; set; } = ""; public bool OtherPrimary { get; set; } public long RevA { get; set; } public long RevB { get; set; } public long Expires { get; set; } }
public sealed class AccessEvent { public long Id { get; set; } public string UserId { get; set; } = ""; public long Created { get; set; } public string Action { get; set; } = ""; public int Success { get; set; } public string Source { get; set; } = ""; public string Device { get; set; } = ""; public string Ip { get; set; } = ""; public string Account { get; set; } = ""; public string SessionId { get; set; } = ""; }
public sealed class OAuthGrant { public string Email { get; set; } = ""; public string ClientId { get; set; } = ""; public string Challenge { get; set; } = ""; public long Expires { get; set; } }

public sealed class Db
{
    public Dictionary<string, Account> Accounts { get; set; } = [];
    public Dictionary<string, Session> Sessions { get; set; } = [];
    public Dictionary<string, Challenge> Challenges { get; set; } = [];
    public Dictionary<string, Flow> Flows { get; set; } = [];
    public Dictionary<string, DeviceFlow> DeviceFlows { get; set; } = [];
    public Dictionary<string, MergeFlow> Merges { get; set; } = [];
    public List<AccessEvent> Events { get; set; } = [];
    public long NextEvent { get; set; } = 1;
    public Dictionary<string, OAuthGrant> OAuthCodes { get; set; } = [];
    public Dictionary<string, OAuthGrant> OAuthTokens { get; set; } = [];
    public Dictionary<string, long> GigaTokens { get; set; } = [];
    public HashSet<string> Received { get; set; } = [];
}

public static class Store
{
    public static readonly object Gate = new();
    public static Db Db { get; private set; } = new();
    public static string Data { get; private set; } = "";
    static string _outbox = "";
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static void Open(string data, string outbox)
    {
        Data = Path.GetFullPath(data);
        Directory.CreateDirectory(Data);
        _outbox = Path.GetFullPath(outbox);
        Directory.CreateDirectory(Path.GetDirectoryName(_outbox)!);
        var file = Path.Combine(Data, "state.json");
        if (File.Exists(file)) Db = JsonSerializer.Deserialize<Db>(File.ReadAllText(file)) ?? new();
    }

    /// <summary>Writes the snapshot; callers hold Gate.</summary>
    public static void Save()
    {
        var file = Path.Combine(Data, "state.json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(Db, Options));
        File.Move(file + ".tmp", file, true);
    }

    /// <summary>One line per message that a person would receive (e-mail, Telegram, push, support).</summary>
    public static void Outbox(string channel, string to, string text)
    {
        var line = $"{DateTimeOffset.UtcNow:O} {channel} to={to} {text.ReplaceLineEndings(" | ")}\n";
        lock (_outbox) File.AppendAllText(_outbox, line);
    }

    public static string OutboxPath => _outbox;
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    public static string Folder(params string[] parts)
    {
        var path = Path.Combine([Data, .. parts]);
        Directory.CreateDirectory(path);
        return path;
    }
}
