// The stand-in's memory: accounts, their tokens and the Firestore documents, kept in one lock and,
// when CLOUDSTANDIN_DATA names a file, written to that JSON file after every change and read back
// at start.

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

/// <summary>
/// Keeps accounts, refresh and ID token maps and documents in memory; the server code locks the
/// State around each use. Load reads the JSON file, copies each entry of Documents into Docs keyed
/// by its name, and empties the list. Save does the reverse: it fills Documents from Docs in name
/// order, writes a temporary file, moves it over the target and then empties Documents again.
/// </summary>
sealed class Account
{
    public string LocalId { get; set; } = "";
    public string? Email { get; set; }
    public string? PasswordHash { get; set; }
    public long CreatedAt { get; set; }
    public long LastLoginAt { get; set; }
}

sealed record IdToken(string Uid, DateTime Expires);

sealed record Doc(string Name, JsonObject Fields, DateTime Created, DateTime Updated)
{
    public JsonObject ToJson() => new()
    {
        ["name"] = Name,
        ["fields"] = Fields.DeepClone(),
        ["createTime"] = Ts.Format(Created),
        ["updateTime"] = Ts.Format(Updated)
    };
}

// A Google API error: {"error":{"code":...,"message":...,"status":...}}.
sealed class ApiError(int code, string status, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string Status { get; } = status;
    public IResult ToResult() => Results.Json(new { error = new { code = Code, message = Message, status = Status } }, statusCode: Code);
}

static class Ts
{
    static DateTime _last;
    static readonly Lock Gate = new();

    // Server time in microseconds, strictly increasing, so every write gets its own updateTime.
    public static DateTime Now()
    {
        lock (Gate)
        {
            var t = Micros(DateTime.UtcNow);
            if (t <= _last) t = _last.AddTicks(10);
            return _last = t;
        }
    }

    // Firestore keeps timestamps to the microsecond.
    public static DateTime Micros(DateTime t) => new(t.Ticks / 10 * 10, DateTimeKind.Utc);

    // RFC 3339 in UTC with 0, 3, 6 or 9 fractional digits, as Google's JSON does.
    public static string Format(DateTime t)
    {
        t = t.ToUniversalTime();
        long nanos = t.Ticks % TimeSpan.TicksPerSecond * 100;
        string s = t.ToString("yyyy-MM-dd'T'HH:mm:ss");
        if (nanos != 0)
            s += "." + (nanos % 1_000_000 == 0 ? (nanos / 1_000_000).ToString("000")
                : nanos % 1000 == 0 ? (nanos / 1000).ToString("000000") : nanos.ToString("000000000"));
        return s + "Z";
    }

    // Accepts only RFC 3339 with a zone (Z or +hh:mm), as Firestore does.
    public static DateTime? Parse(string? s)
    {
        var m = s == null ? null : System.Text.RegularExpressions.Regex.Match(s,
            @"^(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d)(?:\.(\d{1,9}))?(Z|z|[+-]\d\d:\d\d)$");
        if (m == null || !m.Success) return null;
        string frac = m.Groups[2].Value.PadRight(7, '0')[..7];
        string zone = m.Groups[3].Value.ToUpperInvariant() == "Z" ? "+00:00" : m.Groups[3].Value;
        return DateTimeOffset.TryParseExact($"{m.Groups[1].Value}.{frac}{zone}", "yyyy-MM-dd'T'HH:mm:ss.fffffffzzz",
            null, System.Globalization.DateTimeStyles.None, out var d) ? d.UtcDateTime : null;
    }
}

sealed class State
{
    public List<Account> Accounts { get; set; } = new();
    public Dictionary<string, string> RefreshTokens { get; set; } = new();
    public Dictionary<string, IdToken> IdTokens { get; set; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public Dictionary<string, Doc> Docs { get; } = new();
    public List<JsonObject> Documents { get; set; } = new();

    [System.Text.Json.Serialization.JsonIgnore]
    public string? File { get; private set; }

    public static State Load(string? file)
    {
        State st = new();
        if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file))
            st = JsonSerializer.Deserialize<State>(System.IO.File.ReadAllText(file)) ?? new();
        foreach (var d in st.Documents)
            st.Docs[(string)d["name"]!] = new Doc((string)d["name"]!, d["fields"]?.AsObject().DeepClone().AsObject() ?? new(),
                Ts.Parse((string?)d["createTime"]) ?? DateTime.UtcNow, Ts.Parse((string?)d["updateTime"]) ?? DateTime.UtcNow);
        st.Documents.Clear();
        st.File = string.IsNullOrEmpty(file) ? null : file;
        return st;
    }

    // Called under the lock after every change.
    public void Save()
    {
        if (File == null) return;
        Documents = Docs.Values.OrderBy(d => d.Name, StringComparer.Ordinal).Select(d => d.ToJson()).ToList();
        string tmp = File + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        System.IO.File.Move(tmp, File, true);
        Documents = new();
    }

    public static string NewId(int length)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        return new string(RandomNumberGenerator.GetItems<char>(chars, length));
    }

    public static string Hash(string uid, string password) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(uid + ":" + password)));

    // A new opaque ID token, good for an hour like Google's.
    public string IssueIdToken(string uid)
    {
        var now = DateTime.UtcNow;
        foreach (var old in IdTokens.Where(t => t.Value.Expires < now).Select(t => t.Key).ToList())
            IdTokens.Remove(old);
        // The ID token is a random base64url string that is only looked up in IdTokens. Firebase
        // issues signed JWTs, which a client can decode, so code that reads claims from the token
        // gets nothing here.
        string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        IdTokens[token] = new IdToken(uid, now.AddHours(1));
        return token;
    }

    public string IssueRefreshToken(string uid)
    {
        string token = "AMf-" + NewId(60);
        RefreshTokens[token] = uid;
        return token;
    }

    public string? UidForIdToken(string token) =>
        IdTokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow && Accounts.Any(a => a.LocalId == t.Uid) ? t.Uid : null;
}
