// CloudStandIn: a local stand-in for the cloud services eldaTor calls and that cannot be had here.
// The app uses it when ELDATOR_CLOUD_URL=http://127.0.0.1:5057 is set, rewriting the Google hosts
// to paths on this server:
//   /identitytoolkit/v1/accounts:signUp|signInWithPassword|sendOobCode|delete  Google Identity
//       Toolkit, a plain stand-in: accounts kept here (email + salted password hash, or anonymous),
//       tokens are opaque random strings; no mail is ever sent.
//   /securetoken/v1/token          refresh token -> new ID token.
//   /firestore/v1/...              a small working Firestore REST store (Firestore.cs), including
//       billing by documents in the Stripe extension's pattern: a checkout session only ever gets a
//       url to /checkout/{id}, a page saying payment is not available. Nothing here grants a role,
//       licence, subscription or access code; only documents a client wrote itself exist.
//   /storage/v0/b/{bucket}/o/{path} Firebase Storage downloads, served from a folder.
//   /tts, /stt, /answer            speech and AI services, plain stand-ins (see each endpoint).
//   /classroom/v1/courses[/{id}/students]  Google Classroom, from a JSON file.
//   /ws?pin=..&role=view|watch     the watch relay: WebSocket messages go between the view and
//       the other roles that share a PIN; "ping" is answered with "pong".
//   /clients3/generate_204         the connectivity check (clients3.google.com).
// Listens on http://127.0.0.1:5057 unless --urls says otherwise.
// Environment: CLOUDSTANDIN_DATA (JSON file keeping accounts, tokens and documents between runs;
// memory only when unset), CLOUDSTANDIN_STORAGE (default storage/ beside this file),
// CLOUDSTANDIN_CLASSROOM (default classroom.json beside this file).

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CloudStandIn;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5057");
var app = builder.Build();
app.UseWebSockets();

string projectDir = typeof(State).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "ProjectDir").Value!;
string storageDir = Path.GetFullPath(Environment.GetEnvironmentVariable("CLOUDSTANDIN_STORAGE") is { Length: > 0 } sd ? sd : Path.Combine(projectDir, "storage"));
string classroomFile = Environment.GetEnvironmentVariable("CLOUDSTANDIN_CLASSROOM") is { Length: > 0 } cf ? cf : Path.Combine(projectDir, "classroom.json");
var st = State.Load(Environment.GetEnvironmentVariable("CLOUDSTANDIN_DATA"));

// Identity Toolkit errors come as {"error":{"code":400,"message":"EMAIL_NOT_FOUND",...}}.
static IResult AuthError(string message) => Results.Json(new
{
    error = new { code = 400, message, errors = new[] { new { message, domain = "global", reason = "invalid" } } }
}, statusCode: 400);

static async Task<JsonObject> ReadJson(HttpRequest req)
{
    try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()) as JsonObject ?? new(); }
    catch (JsonException) { return new(); }
}

// ---- Identity Toolkit -------------------------------------------------------------------------

app.MapPost("/identitytoolkit/v1/accounts:signUp", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    string? email = ((string?)body["email"])?.Trim().ToLowerInvariant();
    string? password = (string?)body["password"];
    lock (st)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var account = new Account { LocalId = State.NewId(28), CreatedAt = now, LastLoginAt = now };
        if (!string.IsNullOrEmpty(email) || !string.IsNullOrEmpty(password))
        {
            if (string.IsNullOrEmpty(email)) return AuthError("MISSING_EMAIL");
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return AuthError("INVALID_EMAIL");
            if (string.IsNullOrEmpty(password)) return AuthError("MISSING_PASSWORD");
            if (password.Length < 6) return AuthError("WEAK_PASSWORD : Password should be at least 6 characters");
            if (st.Accounts.Any(a => a.Email == email)) return AuthError("EMAIL_EXISTS");
            account.Email = email;
            account.PasswordHash = State.Hash(account.LocalId, password);
        }
        st.Accounts.Add(account);
        var answer = new JsonObject
        {
            ["kind"] = "identitytoolkit#SignupNewUserResponse",
            ["idToken"] = st.IssueIdToken(account.LocalId),
            ["refreshToken"] = st.IssueRefreshToken(account.LocalId),
            ["expiresIn"] = "3600",
            ["localId"] = account.LocalId
        };
        if (email != null) answer["email"] = email;
        st.Save();
        return Results.Json(answer);
    }
});

app.MapPost("/identitytoolkit/v1/accounts:signInWithPassword", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    string? email = ((string?)body["email"])?.Trim().ToLowerInvariant();
    string? password = (string?)body["password"];
    if (string.IsNullOrEmpty(email)) return AuthError("INVALID_EMAIL");
    if (string.IsNullOrEmpty(password)) return AuthError("MISSING_PASSWORD");
    lock (st)
    {
        var account = st.Accounts.FirstOrDefault(a => a.Email == email);
        if (account == null) return AuthError("EMAIL_NOT_FOUND");
        if (account.PasswordHash != State.Hash(account.LocalId, password)) return AuthError("INVALID_PASSWORD");
        account.LastLoginAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var answer = new JsonObject
        {
            ["kind"] = "identitytoolkit#VerifyPasswordResponse",
            ["localId"] = account.LocalId,
            ["email"] = account.Email,
            ["displayName"] = "",
            ["idToken"] = st.IssueIdToken(account.LocalId),
            ["registered"] = true,
            ["refreshToken"] = st.IssueRefreshToken(account.LocalId),
            ["expiresIn"] = "3600"
        };
        st.Save();
        return Results.Json(answer);
    }
});

// No mail is sent: a known address is acknowledged, as Google does once it has queued the mail.
app.MapPost("/identitytoolkit/v1/accounts:sendOobCode", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    string? email = ((string?)body["email"])?.Trim().ToLowerInvariant();
    if ((string?)body["requestType"] != "PASSWORD_RESET") return AuthError("INVALID_REQ_TYPE");
    if (string.IsNullOrEmpty(email)) return AuthError("MISSING_EMAIL");
    lock (st)
    {
        if (!st.Accounts.Any(a => a.Email == email)) return AuthError("EMAIL_NOT_FOUND");
        return Results.Json(new { kind = "identitytoolkit#GetOobConfirmationCodeResponse", email });
    }
});

app.MapPost("/identitytoolkit/v1/accounts:delete", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    lock (st)
    {
        string? uid = st.UidForIdToken((string?)body["idToken"] ?? "");
        if (uid == null) return AuthError("INVALID_ID_TOKEN");
        st.Accounts.RemoveAll(a => a.LocalId == uid);
        foreach (var t in st.RefreshTokens.Where(t => t.Value == uid).Select(t => t.Key).ToList()) st.RefreshTokens.Remove(t);
        foreach (var t in st.IdTokens.Where(t => t.Value.Uid == uid).Select(t => t.Key).ToList()) st.IdTokens.Remove(t);
        st.Save();
        return Results.Json(new { kind = "identitytoolkit#DeleteAccountResponse" });
    }
});

// ---- Secure Token -----------------------------------------------------------------------------

app.MapPost("/securetoken/v1/token", async (HttpRequest req) =>
{
    string? grant, refresh;
    if (req.HasFormContentType)
    {
        var form = await req.ReadFormAsync();
        (grant, refresh) = (form["grant_type"], form["refresh_token"]);
    }
    else
    {
        var body = await ReadJson(req);
        (grant, refresh) = ((string?)body["grant_type"] ?? (string?)body["grantType"], (string?)body["refresh_token"] ?? (string?)body["refreshToken"]);
    }
    IResult Error(string message) => Results.Json(new { error = new { code = 400, message, status = "INVALID_ARGUMENT" } }, statusCode: 400);
    if (grant != "refresh_token") return Error("INVALID_GRANT_TYPE");
    if (string.IsNullOrEmpty(refresh)) return Error("MISSING_REFRESH_TOKEN");
    lock (st)
    {
        if (!st.RefreshTokens.TryGetValue(refresh, out var uid)) return Error("INVALID_REFRESH_TOKEN");
        if (!st.Accounts.Any(a => a.LocalId == uid)) return Error("USER_NOT_FOUND");
        string idToken = st.IssueIdToken(uid);
        st.Save();
        return Results.Json(new
        {
            access_token = idToken, expires_in = "3600", token_type = "Bearer",
            refresh_token = refresh, id_token = idToken, user_id = uid, project_id = "cloudstandin"
        });
    }
});

// ---- Firestore and the checkout page ----------------------------------------------------------

app.Map("/firestore/v1/{**rest}", (Delegate)((HttpContext ctx) => Firestore.Handle(ctx, st)));

app.MapGet("/checkout/{id}", (string id) => Results.Content(
    $"<!doctype html><html><head><title>Checkout unavailable</title></head><body><h1>Payment is not available</h1>" +
    $"<p>Checkout session {System.Net.WebUtility.HtmlEncode(id)} was received by a local stand-in. No payment can be made " +
    "here, and no subscription or licence is created.</p></body></html>", "text/html"));

// ---- Storage ----------------------------------------------------------------------------------

// The object path is taken from the raw target, since %2F separates its folders.
app.MapGet("/storage/v0/b/{bucket}/o/{**rest}", (HttpContext ctx, string bucket) =>
{
    string raw = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
    string obj = Uri.UnescapeDataString(raw[(raw.IndexOf("/o/", StringComparison.Ordinal) + 3)..].Split('?')[0]);
    string file = Path.GetFullPath(Path.Combine(storageDir, obj));
    if (!file.StartsWith(storageDir + Path.DirectorySeparatorChar) || !File.Exists(file))
        return Results.Json(new { error = new { code = 404, message = "Not Found." } }, statusCode: 404);
    if (!new FileExtensionContentTypeProvider().TryGetContentType(file, out var type)) type = "application/octet-stream";
    if (ctx.Request.Query["alt"] == "media")
        return Results.File(file, type, enableRangeProcessing: true);
    var info = new FileInfo(file);
    return Results.Json(new
    {
        name = obj, bucket, contentType = type, size = info.Length.ToString(),
        timeCreated = Ts.Format(Ts.Micros(info.CreationTimeUtc)), updated = Ts.Format(Ts.Micros(info.LastWriteTimeUtc))
    });
});

// ---- Speech -----------------------------------------------------------------------------------

// Text to speech, a plain stand-in with no voices: 16 kHz 16-bit mono WAV with one tone per word,
// its pitch from the word's letters (raised by a cheerful or excited style, lowered by a sad one),
// its length from the word's length, and pauses between words and after punctuation.
app.MapPost("/tts", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    string text = (string?)body["text"] ?? "";
    var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) return Results.Json(new { error = new { code = 400, message = "text is required" } }, statusCode: 400);
    double pitch = ((string?)body["style"])?.ToLowerInvariant() switch { "cheerful" or "excited" => 1.25, "sad" => 0.85, _ => 1.0 }
                   * (1 + Math.Abs(((string?)body["voice"] ?? "").Sum(c => c)) % 7 / 20.0);
    const int rate = 16000;
    var samples = new List<short>();
    foreach (var word in words)
    {
        int letters = word.Count(char.IsLetterOrDigit);
        double freq = 180 * pitch * Math.Pow(2, word.ToLowerInvariant().Sum(c => c) % 12 / 12.0);
        int n = rate * Math.Clamp(letters, 2, 10) * 60 / 1000, fade = rate / 200;
        for (int i = 0; i < n; i++)
            samples.Add((short)(9000 * Math.Sin(2 * Math.PI * freq * i / rate) * Math.Min(1, Math.Min(i, n - 1 - i) / (double)fade)));
        samples.AddRange(new short[rate * (".,!?;:".Contains(word[^1]) ? 250 : 60) / 1000]);
    }
    using var wav = new MemoryStream();
    using (var w = new BinaryWriter(wav, Encoding.ASCII, true))
    {
        w.Write("RIFF"u8); w.Write(36 + samples.Count * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Count * 2);
        foreach (var s in samples) w.Write(s);
    }
    return Results.File(wav.ToArray(), "audio/wav");
});

// Speech to text, a plain stand-in: no recogniser is available here, so the transcript only tells
// how much audio came in (its length in seconds for WAV, else its size in bytes).
app.MapPost("/stt", async (HttpRequest req) =>
{
    using var ms = new MemoryStream();
    await req.Body.CopyToAsync(ms);
    var a = ms.ToArray();
    if (a.Length == 0) return Results.Json(new { error = new { code = 400, message = "audio is required" } }, statusCode: 400);
    string text = $"(stand-in transcript: {a.Length} bytes of audio received; no speech recogniser is available here)";
    if (a.Length >= 44 && Encoding.ASCII.GetString(a, 0, 4) == "RIFF" && Encoding.ASCII.GetString(a, 8, 4) == "WAVE")
    {
        int byteRate = 0, dataBytes = 0;
        for (int p = 12; p + 8 <= a.Length; p += 8 + BitConverter.ToInt32(a, p + 4) + (BitConverter.ToInt32(a, p + 4) & 1))
        {
            string id = Encoding.ASCII.GetString(a, p, 4);
            if (id == "fmt " && p + 16 <= a.Length) byteRate = BitConverter.ToInt32(a, p + 16);
            if (id == "data") { dataBytes = Math.Min(BitConverter.ToInt32(a, p + 4), a.Length - p - 8); break; }
        }
        if (byteRate > 0)
            text = $"(stand-in transcript: {dataBytes / (double)byteRate:0.0} seconds of audio received; no speech recogniser is available here)";
    }
    return Results.Json(new { text });
});

// ---- AI ---------------------------------------------------------------------------------------

// A plain stand-in: no AI model is available here, so the answer restates the question for the
// grade level and names its key words.
app.MapPost("/answer", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    string question = ((string?)body["question"] ?? "").Trim();
    if (question.Length == 0) return Results.Json(new { error = new { code = 400, message = "question is required" } }, statusCode: 400);
    string grade = body["gradeLevel"]?.ToString() is { Length: > 0 } g ? g : "any";
    string[] common = { "what", "when", "where", "which", "does", "that", "this", "with", "from", "about", "have", "there", "their", "would", "could", "should" };
    var keys = Regex.Matches(question, @"[\p{L}\p{N}']{4,}").Select(m => m.Value.ToLowerInvariant()).Except(common).Take(5).ToList();
    string answer = $"(Stand-in answer for grade {grade}; no AI service is available here.) You asked: \"{question}\"" +
                    (keys.Count > 0 ? $" Key words to look into: {string.Join(", ", keys)}." : "");
    return Results.Json(new { answer });
});

// ---- Classroom --------------------------------------------------------------------------------

// classroom.json: {"courses":[{"id","name","section","students":["Full Name",...]}]}, read on
// every request so edits show at once.
JsonArray Courses() => JsonNode.Parse(File.ReadAllText(classroomFile))?["courses"] as JsonArray ?? new JsonArray();

app.MapGet("/classroom/v1/courses", () => Results.Json(new
{
    courses = Courses().Select(c => new
    {
        id = (string?)c?["id"], name = (string?)c?["name"], section = (string?)c?["section"], courseState = "ACTIVE"
    })
}));

app.MapGet("/classroom/v1/courses/{id}/students", (string id) =>
{
    var course = Courses().FirstOrDefault(c => (string?)c?["id"] == id);
    if (course == null)
        return Results.Json(new { error = new { code = 404, message = "Requested entity was not found.", status = "NOT_FOUND" } }, statusCode: 404);
    return Results.Json(new
    {
        students = (course["students"] as JsonArray ?? new JsonArray()).Select((s, i) =>
        {
            string full = (string?)s ?? "";
            string userId = $"{id}{i + 1:000}";
            return new
            {
                courseId = id, userId,
                profile = new
                {
                    id = userId,
                    name = new { givenName = full.Split(' ')[0], familyName = full.Contains(' ') ? full[(full.IndexOf(' ') + 1)..] : "", fullName = full }
                }
            };
        })
    });
});

// ---- Watch relay ------------------------------------------------------------------------------

var relay = new ConcurrentDictionary<string, ConcurrentDictionary<WebSocket, (string Role, SemaphoreSlim Send)>>();

static async Task SendAsync(WebSocket ws, SemaphoreSlim gate, byte[] data, WebSocketMessageType type)
{
    await gate.WaitAsync();
    try { if (ws.State == WebSocketState.Open) await ws.SendAsync(data, type, true, CancellationToken.None); }
    catch (WebSocketException) { }
    finally { gate.Release(); }
}

app.Map("/ws", async (HttpContext ctx) =>
{
    string pin = ctx.Request.Query["pin"].ToString(), role = ctx.Request.Query["role"].ToString();
    if (!ctx.WebSockets.IsWebSocketRequest || pin.Length == 0)
    {
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsync("Expected a WebSocket request with ?pin=...&role=view|watch");
        return;
    }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var peers = relay.GetOrAdd(pin, _ => new());
    var gate = new SemaphoreSlim(1, 1);
    peers[ws] = (role, gate);
    var buffer = new byte[4096];
    var message = new MemoryStream();
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
            if (r.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            byte[] data = message.ToArray();
            message.SetLength(0);
            if (r.MessageType == WebSocketMessageType.Text && Encoding.UTF8.GetString(data).Trim() == "ping")
            {
                await SendAsync(ws, gate, "pong"u8.ToArray(), WebSocketMessageType.Text);
                continue;
            }
            // From the view to every other role with this PIN, and from those to the view.
            foreach (var (peer, (peerRole, peerGate)) in peers)
                if (peer != ws && (peerRole == "view") != (role == "view"))
                    await SendAsync(peer, peerGate, data, r.MessageType);
        }
        if (ws.State == WebSocketState.CloseReceived)
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    finally { peers.TryRemove(ws, out _); }
});

// ---- Connectivity check -----------------------------------------------------------------------

app.MapMethods("/clients3/generate_204", new[] { "GET", "HEAD" }, () => Results.StatusCode(204));

app.Run();
