// Stands in for the program's cloud back end (sign-in, media client registry and configuration,
// update and subscription checks, play tokens, sharing, metadata upload, pushed media) and for the
// relay that forwards voice requests to a media client over a WebSocket. All state is in memory.
// Routes under /relay and /test are for a user or a test: hand the relay a push message and read
// the program's answer, read what was received, set what a test needs (subscription, version, ...).
// Start: dotnet run --project stubs/CloudStandIn [-- --urls http://127.0.0.1:PORT] (default port 52060);
// the program then runs with MYMEDIAAPIURL=http://127.0.0.1:52060/ MYMEDIAUPLOADURL=http://127.0.0.1:52060/
// MYMEDIARELAYURL=ws://127.0.0.1:52060/api/push
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

// Route handlers share in-memory collections, most read and written under the one gate lock, while
// bearers and relays are concurrent dictionaries. A call's account comes from its bearer: one
// issued by amazonlogin maps to the account at sign-in, and any other bearer with text after
// "Bearer " maps to the current account, so routes that check return 401 only without such a
// header. POST /relay writes to the socket a media client opened on /api/push and, unless
// MessageType is 5 or 9, waits for the reply with the same TransactionID, returning 504 after the
// timeout. Pushed media blocks are joined and checked by length and MD5 when the last arrives.
var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:52060");
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// As Newtonsoft's defaults: names as declared (PascalCase), enums as numbers.
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
app.UseWebSockets();

var gate = new object();
var account = "user@example.com";                      // the account every sign-in names
var bearers = new ConcurrentDictionary<string, string>(); // bearer -> account at sign-in
var clients = new Dictionary<Guid, MediaClient>();
var preferred = new Dictionary<string, Guid>();         // account -> media client
var invitations = new List<Invitation>();
var subscriptions = new Dictionary<string, JsonObject>(); // account -> subscription (test-only)
JsonObject latest = null;                               // UpdateInfo set by a test
var playTokens = new Dictionary<Guid, PlayToken>();
var pushed = new List<PushedMedia>();
var relays = new ConcurrentDictionary<Guid, Relay>();
// Open relay sockets would hold a stop for the host's shutdown timeout.
app.Lifetime.ApplicationStopping.Register(() => { foreach (var r in relays.Values) r.Socket.Abort(); });

// The account of a call: the one its bearer was issued for; null without a bearer.
string User(HttpContext ctx)
{
    var h = ctx.Request.Headers.Authorization.ToString();
    if (!h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || h.Length <= 7) return null;
    return bearers.TryGetValue(h.Substring(7).Trim(), out var a) ? a : account;
}
Guid UserID(string email) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())));
IResult Empty() => Results.Content("", "application/json");
MediaClient Find(Guid id) { lock (gate) return clients.GetValueOrDefault(id); }
bool Visible(MediaClient c, string user) => c.Owner == user || c.SharedUsers.Contains(user);

// Sign-in
app.MapPost("/api/account/traderefreshtoken", async (HttpContext ctx) =>
{
    var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    var token = Uri.UnescapeDataString(body.Substring(body.IndexOf('=') + 1).Replace('+', ' '));
    if (token == "") return Results.BadRequest();
    return Results.Json(new AccessToken("at-" + Guid.NewGuid().ToString("N"), "bearer", 3600, "rt-" + Guid.NewGuid().ToString("N"), "profile"));
});
app.MapPost("/api/account/amazonlogin", (JsonObject body) =>
{
    if (string.IsNullOrEmpty((string)body["token"])) return Results.BadRequest();
    var bearer = Guid.NewGuid().ToString("N");
    bearers[bearer] = account;
    return Results.Json(new { userName = account, access_token = bearer, token_type = "bearer", expires_in = 3600 });
});
app.MapGet("/api/account/UserInfo", (HttpContext ctx) =>
    User(ctx) is string user ? Results.Json(new { Email = user }) : Results.Unauthorized());
app.MapGet("/api/account/subscriptions/active", (HttpContext ctx) =>
{
    if (User(ctx) is not string user) return Results.Unauthorized();
    lock (gate) return subscriptions.TryGetValue(user, out var s) ? Results.Json(s) : Empty(); // empty body: no subscription
});
app.MapGet("/api/account/userinstalls", (HttpContext ctx) =>
{
    if (User(ctx) is not string user) return Results.Unauthorized();
    lock (gate)
    {
        var own = clients.Values.Where(c => c.Owner == user).ToList();
        return Results.Json(new UserInstalls(UserID(user), UserID(user), own.Count, own.Count(c => c.SkillUseCount > 0),
            own.Count > 0 ? own.Max(c => c.LastHeard) : (DateTime?)null, own.Max(c => c.SkillLastUsed),
            own.Sum(c => c.SkillUseCount), own.Sum(c => c.HeardCount)));
    }
});

// Media clients
app.MapPost("/api/mediaclients", (HttpContext ctx, MediaClient c) =>
{
    if (User(ctx) is not string user) return Results.Unauthorized();
    c.ID = Guid.NewGuid();
    c.FirstHeard = c.LastHeard = DateTime.UtcNow;
    c.PublicIP = ctx.Connection.RemoteIpAddress?.ToString();
    c.RequiresResync = 1;
    c.Owner = user;
    c.HeardCount = 1;
    lock (gate) clients[c.ID] = c;
    return Results.Json(c);
});
app.MapGet("/api/mediaclients", (HttpContext ctx) =>
{
    if (User(ctx) is not string user) return Results.Unauthorized();
    lock (gate) return Results.Json(clients.Values.Where(c => Visible(c, user)).ToList());
});
app.MapPut("/api/mediaclients/{id:guid}", (HttpContext ctx, Guid id, MediaClient sent) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    lock (gate)
    {
        if (!clients.TryGetValue(id, out var c)) return Results.NotFound();
        (c.Label, c.LocalIP, c.LocalPort, c.OS, c.Version, c.UsePublicIP, c.SupportsPush) =
            (sent.Label, sent.LocalIP, sent.LocalPort, sent.OS, sent.Version, sent.UsePublicIP, sent.SupportsPush);
        c.LastHeard = DateTime.UtcNow;
        c.PublicIP = ctx.Connection.RemoteIpAddress?.ToString();
        c.HeardCount++;
        return Results.Json(c);
    }
});
app.MapDelete("/api/mediaclients/{id:guid}", (HttpContext ctx, Guid id) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    lock (gate)
    {
        if (!clients.Remove(id)) return Results.NotFound();
        invitations.RemoveAll(i => i.MediaClientID == id);
        return Results.Ok();
    }
});
app.MapPost("/api/mediaclients/{id:guid}/synccomplete", (HttpContext ctx, Guid id) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    if (Find(id) is not MediaClient c) return Results.NotFound();
    c.RequiresResync = 0;
    return Results.Ok();
});
app.MapGet("/api/mediaclients/{id:guid}/configuration", (HttpContext ctx, Guid id) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    return Find(id) is MediaClient c ? Results.Json(new { c.AllowMetadataPush }) : Results.NotFound();
});
app.MapGet("/api/mediaclients/updatecheck/{version}", (string version) =>
    latest != null ? Results.Json(latest) : Results.Json(new { LatestVersion = version, Message = "", UpdateLink = "" }));
app.MapGet("/api/playtoken/{token:guid}", (HttpContext ctx, Guid token) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    lock (gate) return playTokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? Results.Json(t) : Results.NotFound();
});

// Metadata upload: a zip holding metadata.dat ("#MediaClient=<guid>", then ADD|line and REMOVE|line).
app.MapPost("/api/mediaclients/{id:guid}/metadata", async (HttpContext ctx, Guid id) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    if (Find(id) is not MediaClient c) return Results.NotFound();
    var zipped = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(zipped);
    List<string> lines;
    try
    {
        using var zip = new ZipArchive(zipped);
        using var reader = new StreamReader(zip.GetEntry("metadata.dat").Open());
        lines = reader.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l != "").ToList();
    }
    catch (Exception ex) { return Results.BadRequest("not a zip holding metadata.dat: " + ex.Message); }
    if (!lines.Contains("#MediaClient=" + id)) return Results.BadRequest("metadata of another media client");
    lock (gate)
    {
        foreach (var l in lines.Where(l => l.StartsWith("ADD|"))) c.Metadata.Add(l.Substring(4));
        foreach (var l in lines.Where(l => l.StartsWith("REMOVE|"))) c.Metadata.Remove(l.Substring(7));
        c.MetadataUploads++;
    }
    return Results.Ok();
});

// Preferred media client, shared users, invitations
app.MapGet("/api/mediaclients/preferred", (HttpContext ctx) =>
{
    if (User(ctx) is not string user) return Results.Unauthorized();
    lock (gate) return preferred.TryGetValue(user, out var id) && clients.TryGetValue(id, out var c) && Visible(c, user) ? Results.Json(c) : Empty();
});
app.MapPost("/api/mediaclients/{id:guid}/preferred", (HttpContext ctx, Guid id) =>
{
    if (User(ctx) is not string user) return Results.Unauthorized();
    lock (gate)
    {
        if (!clients.TryGetValue(id, out var c) || !Visible(c, user)) return Results.Json(false);
        preferred[user] = id;
        return Results.Json(true);
    }
});
app.MapGet("/api/mediaclients/{id:guid}/sharedusers", (HttpContext ctx, Guid id) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    lock (gate) return Find(id) is MediaClient c ? Results.Json(c.SharedUsers.ToList()) : Results.NotFound();
});
app.MapDelete("/api/mediaclients/{id:guid}/sharedusers/{email}", (HttpContext ctx, Guid id, string email) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    lock (gate) return Find(id) is MediaClient c && c.SharedUsers.RemoveAll(u => string.Equals(u, email, StringComparison.OrdinalIgnoreCase)) > 0 ? Results.Ok() : Results.NotFound();
});
app.MapGet("/api/mediaclients/{id:guid}/invitations", (HttpContext ctx, Guid id) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    lock (gate) return Results.Json(invitations.Where(i => i.MediaClientID == id && i.Accepted == 0 && i.Cancelled == 0).ToList());
});
app.MapPost("/api/mediaclients/{id:guid}/invitations", (HttpContext ctx, Guid id, JsonObject body) =>
{
    if (User(ctx) is not string user) return Results.Unauthorized();
    var email = (string)body["Email"];
    if (string.IsNullOrWhiteSpace(email)) return Results.BadRequest();
    if (Find(id) is null) return Results.NotFound();
    var inv = new Invitation { ID = Guid.NewGuid(), Email = email.Trim(), FromUserID = UserID(user), MediaClientID = id, DateCreated = DateTime.UtcNow, DateExpires = DateTime.UtcNow.AddDays(7) };
    lock (gate) invitations.Add(inv);
    return Results.Json(inv);
});
app.MapDelete("/api/mediaclients/{id:guid}/invitations/{invitation:guid}", (HttpContext ctx, Guid id, Guid invitation) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    lock (gate)
    {
        var inv = invitations.FirstOrDefault(i => i.ID == invitation && i.MediaClientID == id && i.Cancelled == 0);
        if (inv == null) return Results.NotFound();
        inv.Cancelled = 1;
        return Results.Ok();
    }
});

// Pushed media: first the PushMediaData, then each block (0 .. Blocks-1) as the raw body.
app.MapPost("/api/mediaclients/{id:guid}/pushmedia/{mediaItemId:guid}", (HttpContext ctx, Guid id, Guid mediaItemId, PushedMedia data) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    if (Find(id) is null) return Results.NotFound();
    if (data.Blocks < 0 || data.BlockSize <= 0 || data.Length > (long)data.Blocks * data.BlockSize) return Results.BadRequest();
    data.MediaClientID = id;
    data.MediaItemID = mediaItemId;
    data.Parts = new byte[data.Blocks][];
    lock (gate) { pushed.RemoveAll(p => p.MediaClientID == id && p.MediaItemID == mediaItemId); pushed.Add(data); }
    return Results.Ok();
});
app.MapPut("/api/mediaclients/{id:guid}/pushmedia/{mediaItemId:guid}/{block:int}", async (HttpContext ctx, Guid id, Guid mediaItemId, int block) =>
{
    if (User(ctx) is null) return Results.Unauthorized();
    PushedMedia p;
    lock (gate) p = pushed.FirstOrDefault(x => x.MediaClientID == id && x.MediaItemID == mediaItemId);
    if (p == null || block < 0 || block >= p.Blocks) return Results.NotFound();
    var part = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(part);
    lock (p)
    {
        if (part.Length > p.BlockSize) return Results.BadRequest("block larger than BlockSize");
        p.Parts[block] = part.ToArray();
        p.BlocksReceived = p.Parts.Count(x => x != null);
        if (p.BlocksReceived < p.Blocks) return Results.Ok();
        var file = p.Parts.SelectMany(x => x).ToArray();
        p.ReceivedLength = file.Length;
        p.ReceivedCheckSum = Convert.ToHexString(MD5.HashData(file)).ToLowerInvariant();
        p.Complete = true;
        p.Valid = p.ReceivedLength == p.Length && string.Equals(p.ReceivedCheckSum, p.CheckSum, StringComparison.OrdinalIgnoreCase);
        return p.Valid ? Results.Ok() : Results.BadRequest("length or checksum differs");
    }
});

// Relay: the media client's WebSocket, and a push message handed on to it by HTTP.
app.Map("/api/push/{id:guid}", async (HttpContext ctx, Guid id) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    if (User(ctx) is null) { ctx.Response.StatusCode = 401; return; }
    var relay = new Relay { Socket = await ctx.WebSockets.AcceptWebSocketAsync() };
    relays[id] = relay;
    Console.WriteLine("Relay: media client " + id + " connected");
    var buffer = new byte[65536];
    try
    {
        while (relay.Socket.State == WebSocketState.Open)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult r;
            do { r = await relay.Socket.ReceiveAsync(buffer, CancellationToken.None); message.Write(buffer, 0, r.Count); }
            while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await relay.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                break;
            }
            var text = Encoding.UTF8.GetString(message.ToArray());
            if (Guid.TryParse((string)JsonNode.Parse(text)?["TransactionID"], out var tid) && relay.Pending.TryRemove(tid, out var waiting))
                waiting.TrySetResult(text);
            else
                Console.WriteLine("Relay: unexpected message from " + id + ": " + text);
        }
    }
    catch (Exception ex) { Console.WriteLine("Relay: " + id + " " + ex.Message); }
    relays.TryRemove(new KeyValuePair<Guid, Relay>(id, relay));
    Console.WriteLine("Relay: media client " + id + " disconnected");
});
app.MapGet("/relay", () => relays.Keys.ToList());
app.MapPost("/relay/{id:guid}", async (Guid id, JsonObject msg, int? timeout) =>
{
    if (!relays.TryGetValue(id, out var relay)) return Results.NotFound("media client not connected");
    if (!Guid.TryParse((string)msg["TransactionID"], out var tid) || tid == Guid.Empty)
        msg["TransactionID"] = (tid = Guid.NewGuid()).ToString();
    var type = msg["MessageType"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
    var answered = type != 5 && type != 9; // PushMediaItemRequest and NotifyPlaybackUpdate get no answer
    var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
    if (answered) relay.Pending[tid] = answer;
    var c = Find(id);
    if (c != null) lock (gate) { c.SkillUseCount++; c.SkillLastUsed = DateTime.UtcNow; }
    await relay.SendLock.WaitAsync();
    try { await relay.Socket.SendAsync(Encoding.UTF8.GetBytes(msg.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { relay.SendLock.Release(); }
    if (!answered) return Results.Json(new { TransactionID = tid }, statusCode: 202);
    var done = await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(timeout ?? 30)));
    relay.Pending.TryRemove(tid, out _);
    return done == answer.Task ? Results.Content(answer.Task.Result, "application/json") : Results.StatusCode(504);
});

// Test-only: read what was received, set what a test needs.
app.MapGet("/test/mediaclients", () =>
{
    lock (gate) return Results.Json(clients.Values.Select(c => new { MediaClient = c, c.Owner, c.SharedUsers, c.AllowMetadataPush, c.MetadataUploads, c.HeardCount, c.SkillUseCount, Connected = relays.ContainsKey(c.ID) }).ToList());
});
app.MapGet("/test/mediaclients/{id:guid}/metadata", (Guid id) =>
{
    lock (gate) return Find(id) is MediaClient c ? Results.Json(new { Uploads = c.MetadataUploads, Lines = c.Metadata.ToList() }) : Results.NotFound();
});
app.MapPut("/test/mediaclients/{id:guid}/configuration", (Guid id, JsonObject body) =>
{
    if (Find(id) is not MediaClient c) return Results.NotFound();
    c.AllowMetadataPush = (int)body["AllowMetadataPush"];
    return Results.Ok();
});
app.MapGet("/test/pushedmedia", () => { lock (gate) return Results.Json(pushed.ToList()); });
app.MapPut("/test/subscription", (JsonObject s) => { lock (gate) subscriptions[account] = s; return Results.Ok(); });
app.MapDelete("/test/subscription", () => { lock (gate) subscriptions.Remove(account); return Results.Ok(); });
app.MapPut("/test/latestversion", (JsonObject info) => { latest = info; return Results.Ok(); });
app.MapDelete("/test/latestversion", () => { latest = null; return Results.Ok(); });
app.MapPut("/test/account", (JsonObject body) => { account = (string)body["Email"]; return Results.Ok(); });
app.MapPost("/test/playtoken", (PlayToken t) =>
{
    t.ID = Guid.NewGuid();
    t.Expires = DateTime.UtcNow.AddHours(1);
    lock (gate) playTokens[t.ID] = t;
    return Results.Json(t);
});
app.MapPost("/test/invitations/{invitation:guid}/accept", (Guid invitation) =>
{
    lock (gate)
    {
        var inv = invitations.FirstOrDefault(i => i.ID == invitation && i.Cancelled == 0 && i.Accepted == 0);
        if (inv == null || !clients.TryGetValue(inv.MediaClientID, out var c)) return Results.NotFound();
        inv.Accepted = 1;
        inv.DateAccepted = DateTime.UtcNow;
        c.SharedUsers.Add(inv.Email);
        return Results.Ok();
    }
});

app.Run();

record AccessToken(string access_token, string token_type, long expires_in, string refresh_token, string scope);
record UserInstalls(Guid ID, Guid UserID, int AppInstalled, int SkillInstalled, DateTime? AppLastUsed, DateTime? SkillLastUsed, int SkillUseCount, int AppUseCount);

// Serialised with the program's MediaClient fields; public fields (kept by the stand-in) are not serialised.
class MediaClient
{
    public Guid ID { get; set; }
    public string LocalIP { get; set; }
    public int LocalPort { get; set; }
    public string Label { get; set; }
    public DateTime LastHeard { get; set; }
    public DateTime FirstHeard { get; set; }
    public string Version { get; set; }
    public string OS { get; set; }
    public int Deleted { get; set; }
    public int RequiresResync { get; set; }
    public string PublicIP { get; set; }
    public int UsePublicIP { get; set; }
    public int SupportsPush { get; set; }
    public string Owner;
    public List<string> SharedUsers = new();
    public int AllowMetadataPush = 1;
    public HashSet<string> Metadata = new();
    public int MetadataUploads, HeardCount, SkillUseCount;
    public DateTime? SkillLastUsed;
}

class Invitation
{
    public Guid ID { get; set; }
    public string Email { get; set; }
    public Guid FromUserID { get; set; }
    public Guid MediaClientID { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateExpires { get; set; }
    public DateTime DateAccepted { get; set; }
    public int Accepted { get; set; }
    public int Cancelled { get; set; }
    public int Expired { get; set; }
}

class PlayToken
{
    public Guid ID { get; set; }
    public Guid MediaClientID { get; set; }
    public Guid MediaItemID { get; set; }
    public DateTime Expires { get; set; }
}

// PushMediaData as sent, and what the stand-in made of the blocks.
class PushedMedia
{
    public int Blocks { get; set; }
    public int BlockSize { get; set; }
    public long Length { get; set; }
    public string Extension { get; set; }
    public string CheckSum { get; set; }
    public Guid MediaClientID { get; set; }
    public Guid MediaItemID { get; set; }
    public int BlocksReceived { get; set; }
    public long ReceivedLength { get; set; }
    public string ReceivedCheckSum { get; set; }
    public bool Complete { get; set; }
    public bool Valid { get; set; }
    public byte[][] Parts;
}

class Relay
{
    public WebSocket Socket;
    public SemaphoreSlim SendLock = new(1);
    public ConcurrentDictionary<Guid, TaskCompletionSource<string>> Pending = new();
}
