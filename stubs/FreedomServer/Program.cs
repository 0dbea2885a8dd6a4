// Stands in for the back-office web API server that ChateauApiClient (CyvoTroFreedomServices) talks to.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using FreedomServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Session = FreedomServer.FreedomStore.Session;
using DatabaseState = FreedomServer.FreedomStore.DatabaseState;

var builder = WebApplication.CreateBuilder(args);
var dataDir = builder.Configuration["data"];
if (string.IsNullOrWhiteSpace(dataDir))
{
    Console.Error.WriteLine("usage: FreedomServer --urls http://127.0.0.1:PORT --data DIR [--token-seconds N]");
    return 2;
}
var store = new FreedomStore(dataDir, TimeSpan.FromSeconds(builder.Configuration.GetValue("token-seconds", 3600)));
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    // PascalCase out (the client reads upload replies with default options) and no nulls.
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("FreedomServer listening on " + string.Join(" ", app.Urls) + ", data " + store.Dir));

IResult Problem(int status, string detail) => Results.Problem(detail: detail, statusCode: status);

Technician MsalTech(string jwt)
{
    // The MSAL stand-in's token: "header.payload." with a base64url JSON payload.
    var parts = jwt?.Split('.');
    if (parts == null || parts.Length < 2)
    {
        return null;
    }
    try
    {
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        using var doc = JsonDocument.Parse(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=')));
        var root = doc.RootElement;
        if (root.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var seconds) && DateTimeOffset.FromUnixTimeSeconds(seconds) < DateTimeOffset.UtcNow)
        {
            return null;
        }
        return root.TryGetProperty("preferred_username", out var user) ? store.Tech(user.GetString()) : null;
    }
    catch (Exception)
    {
        return null;
    }
}

object Login(Session s, DatabaseState db) => new
{
    s.Token,
    s.RefreshToken,
    Expiration = new DateTimeOffset(s.Expires),
    Database = new { db.Id, Name = s.Database }
};

IResult SignIn(Technician tech, string database) => tech == null ? Results.Unauthorized() : store.Locked(st =>
{
    var db = store.Db(st, database);
    if (db == null)
    {
        return Results.Unauthorized();
    }
    var session = new Session { TechId = tech.Id, Database = database };
    store.Renew(session);
    st.Sessions.Add(session);
    return Results.Ok(Login(session, db));
});

IResult List(Technician tech) => tech == null ? Results.Unauthorized()
    : Results.Ok(store.Locked(st => store.Databases(st).Select(d => new { d.State.Id, d.Name }).ToList()));

object Status(string name, DatabaseState d, Session s, Guid? tech = null, Guid? details = null)
{
    var mine = s.Database == name && s.RequestedDetailsId != null;
    return new
    {
        MobileDatabaseId = d.Id,
        MobileDatabaseDetailsId = details ?? d.DetailsId ?? (mine ? s.RequestedDetailsId : null),
        DatabaseName = name,
        TechId = tech ?? d.CheckedOutTo ?? (mine ? s.RequestedTech : null),
        Ready = mine && (d.CheckedOutTo == null || d.CheckedOutTo == s.RequestedTech),
        CheckedOut = d.CheckedOutTo != null,
        d.CheckOutDate
    };
}

(string Name, DatabaseState State) Find(FreedomStore.State st, Guid id) => store.Databases(st).FirstOrDefault(d => d.State.Id == id);

string TechName(Guid? id)
{
    var t = store.Technicians().FirstOrDefault(x => x.Id == id);
    return t == null ? id.ToString() : $"{t.FirstName} {t.LastName}".Trim();
}

static string SafeName(string name)
{
    var file = Path.GetFileName(name.Replace('\\', '/'));
    return file is "" or "." or ".." ? null : file;
}

static async Task<string> ReadField(Stream body)
{
    // A 4-byte length in the device's byte order, then that many ASCII bytes.
    var length = new byte[4];
    await body.ReadExactlyAsync(length);
    var n = BitConverter.ToInt32(length);
    if (n < 0 || n > 4096)
    {
        return null;
    }
    var bytes = new byte[n];
    await body.ReadExactlyAsync(bytes);
    return Encoding.ASCII.GetString(bytes);
}

// Sign-in: no bearer token needed.
app.MapPost("/v1/login", (SignInBody b) =>
{
    var tech = store.Tech(b.Username);
    return SignIn(tech != null && tech.Password == b.Password ? tech : null, b.Database);
});
app.MapPost("/v1/login/msal", (SignInBody b) => SignIn(MsalTech(b.AccessToken), b.Database));
app.MapPost("/v1/login/RefreshToken", (SignInBody b) => store.Locked(st =>
{
    var s = st.Sessions.FirstOrDefault(x => b.RefreshToken != null && x.RefreshToken == b.RefreshToken && x.Token == b.Token && x.RefreshExpires > DateTime.UtcNow);
    var db = s == null || store.Tech(id: s.TechId) == null ? null : store.Db(st, s.Database);
    if (db == null)
    {
        return Results.Unauthorized();
    }
    store.Renew(s);
    return Results.Ok(Login(s, db));
}));
app.MapPost("/v1/login/ListDatabases", (SignInBody b) =>
{
    var tech = store.Tech(b.Username);
    return List(tech != null && tech.Password == b.Password ? tech : null);
});
app.MapPost("/v1/login/ListDatabases/msal", ([FromBody] string token) => List(MsalTech(token)));

// Every other call needs a valid, unexpired bearer token.
var api = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
{
    var session = store.FindSession(ctx.HttpContext.Request.Headers.Authorization);
    if (session == null)
    {
        return Results.Unauthorized();
    }
    ctx.HttpContext.Items[typeof(Session)] = session;
    return await next(ctx);
});
Session S(HttpContext c) => (Session)c.Items[typeof(Session)];

api.MapGet("/v1/Meta/Version", () =>
{
    var v = typeof(FreedomStore).Assembly.GetName().Version;
    return Results.Ok(new System.Collections.Generic.Dictionary<string, object> { ["Service"] = new { v.Major, v.Minor, v.Build, v.Revision } });
});

api.MapGet("/api/User/Technicians", () => Results.Ok(store.Technicians().Select(t => t with { Password = null })));

api.MapPost("/sync/RequestDatabaseForTech", ([FromBody] Guid techId, HttpContext c) => store.Locked(st =>
{
    var s = S(c);
    var d = store.Db(st, s.Database);
    if (d == null || store.Tech(id: techId) == null)
    {
        return Problem(404, d == null ? $"No database {s.Database}" : $"No active technician {techId}");
    }
    if (d.CheckedOutTo != null && d.CheckedOutTo != techId)
    {
        return Problem(409, $"{s.Database} is checked out to {TechName(d.CheckedOutTo)}");
    }
    s.RequestedTech = techId;
    s.RequestedDetailsId = d.CheckedOutTo == techId ? d.DetailsId : Guid.NewGuid();
    return Results.Ok(Status(s.Database, d, s));
}));

api.MapGet("/sync/DatabaseStatus/{id:guid}", (Guid id, HttpContext c) => store.Locked(st =>
{
    var (name, d) = Find(st, id);
    return d == null ? Problem(404, $"No database {id}") : Results.Ok(Status(name, d, S(c)));
}));

api.MapPost("/sync/CheckoutDatabaseById", ([FromBody] Guid id, HttpContext c) => store.Locked(st =>
{
    var s = S(c);
    var (name, d) = Find(st, id);
    if (d == null)
    {
        return Problem(404, $"No database {id}");
    }
    if (s.Database != name || s.RequestedTech == null)
    {
        return Problem(409, $"{name} was not requested for a technician");
    }
    if (d.CheckedOutTo != null && d.CheckedOutTo != s.RequestedTech)
    {
        return Problem(409, $"{name} is checked out to {TechName(d.CheckedOutTo)}");
    }
    if (d.CheckedOutTo == null)
    {
        d.CheckedOutTo = s.RequestedTech;
        d.DetailsId = s.RequestedDetailsId;
        d.CheckOutDate = DateTime.UtcNow;
    }
    return Results.Ok(Status(name, d, s));
}));

api.MapGet("/sync/DownloadDatabase/{id:guid}", (Guid id) =>
{
    var (name, d) = store.Locked(st => Find(st, id));
    if (d == null || d.CheckedOutTo == null)
    {
        return d == null ? Problem(404, $"No database {id}") : Problem(409, $"{name} is not checked out");
    }
    var file = File.OpenRead(store.DbPath(name));
    return Results.Stream(async body =>
    {
        await using (file)
        await using (var gzip = new GZipStream(body, CompressionLevel.Fastest, true))
        {
            await file.CopyToAsync(gzip);
        }
    }, "application/octet-stream");
});

api.MapPost("/sync/UploadDatabase", async (HttpContext c) =>
{
    // Tech id (16 bytes), mobile database details id (16), hash (40), then the gzip database.
    var head = new byte[72];
    try
    {
        await c.Request.Body.ReadExactlyAsync(head);
    }
    catch (EndOfStreamException)
    {
        return Problem(400, "Upload too short");
    }
    var techId = new Guid(head.AsSpan(0, 16));
    var detailsId = new Guid(head.AsSpan(16, 16));
    var name = store.Locked(st => st.Databases.FirstOrDefault(kv => kv.Value.DetailsId == detailsId && kv.Value.CheckedOutTo == techId).Key);
    if (name == null)
    {
        return Problem(409, $"No check-out {detailsId} for technician {techId}");
    }
    var tmp = store.DbPath(name) + "." + Guid.NewGuid().ToString("N") + ".upload";
    var sqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");
    try
    {
        await using (var file = File.Create(tmp))
        await using (var gzip = new GZipStream(c.Request.Body, CompressionMode.Decompress))
        {
            await gzip.CopyToAsync(file);
        }
        var start = new byte[sqliteHeader.Length];
        await using (var file = File.OpenRead(tmp))
        {
            if (await file.ReadAtLeastAsync(start, start.Length, false) < start.Length || !start.AsSpan().SequenceEqual(sqliteHeader))
            {
                return Problem(400, "The upload is not a SQLite database");
            }
        }
    }
    catch (InvalidDataException)
    {
        return Problem(400, "The upload is not gzip data");
    }
    finally
    {
        // Deleted here unless it replaced the stored file below.
        c.Response.OnCompleted(() => { File.Delete(tmp); return Task.CompletedTask; });
    }
    return store.Locked(st =>
    {
        var s = S(c);
        var d = store.Db(st, name);
        if (d == null || d.DetailsId != detailsId || d.CheckedOutTo != techId)
        {
            return Problem(409, $"No check-out {detailsId} for technician {techId}");
        }
        File.Move(tmp, store.DbPath(name), true);
        d.CheckedOutTo = null;
        d.DetailsId = null;
        d.CheckOutDate = null;
        d.LastUploadHash = Convert.ToHexString(head, 32, 40);
        d.LastUpload = DateTime.UtcNow;
        if (s.RequestedDetailsId == detailsId)
        {
            s.RequestedTech = null;
            s.RequestedDetailsId = null;
        }
        return Results.Ok(Status(name, d, s, techId, detailsId));
    });
});

api.MapPost("/sync/UploadLogs/ForTech", async (HttpContext c) =>
{
    string database, fileName;
    try
    {
        database = await ReadField(c.Request.Body);
        fileName = database == null ? null : await ReadField(c.Request.Body);
    }
    catch (EndOfStreamException)
    {
        database = fileName = null;
    }
    var dir = database == null ? null : SafeName(database);
    var file = fileName == null ? null : SafeName(fileName);
    if (dir == null || file == null)
    {
        return Problem(400, "Missing database or file name");
    }
    Directory.CreateDirectory(Path.Combine(store.Dir, "logs", dir));
    try
    {
        await using var output = File.Create(Path.Combine(store.Dir, "logs", dir, file));
        await using var gzip = new GZipStream(c.Request.Body, CompressionMode.Decompress);
        await gzip.CopyToAsync(output);
    }
    catch (InvalidDataException)
    {
        return Problem(400, "The log is not gzip data");
    }
    return Results.Ok();
});

app.Run();
return 0;
