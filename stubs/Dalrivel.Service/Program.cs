// Stand-in for the DALRIVEL web service, for local runs and tests only: it serves what the clients
// call from a data folder someone wrote, with no accounts, storage or moderation behind it.
//
//   dotnet Dalrivel.Service.dll --data DIR --urls https://127.0.0.1:PORT
//
// Data folder: each GET api route answers the JSON file at its path plus ".json"
// (DIR/api/v1/games/{id}/overview.json); a paged list's page for cursor C is "{name}~C.json"
// (DIR/api/v1/games~p2.json), its first page "{name}.json". The locale and other query values
// are not looked at. Any other GET is a static file of DIR. What the clients post is kept under
// DIR/received/. Add a route with one more line below.
//
// Release routes are computed from the release repository served under DIR/releases/
// (metadata/targets.json lists every target; targets/ holds them): each target that reads as a
// release descriptor is a release. A data file at a release route's path still wins, so a test
// can serve an answer of its own (an expired transfer grant, say).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Dalrivel.Contracts;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var data = Path.GetFullPath(builder.Configuration["data"] ?? throw new ArgumentException("Pass --data DIR"));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(data), ServeUnknownFileTypes = true });

app.MapGet("api/v1/capabilities", (HttpContext http) => Json(http, "api/v1/capabilities"));
app.MapGet("api/v1/games", (HttpContext http) => Json(http, Page(http, "api/v1/games")));
app.MapGet("api/v1/games/{id}", (HttpContext http, string id) => Json(http, $"api/v1/games/{id}"));
app.MapGet("api/v1/games/{id}/asset-packs", (HttpContext http, string id) => Json(http, $"api/v1/games/{id}/asset-packs"));
app.MapGet("api/v1/games/{id}/overview", (HttpContext http, string id) => Json(http, $"api/v1/games/{id}/overview"));
app.MapGet("api/v1/games/{id}/sections/{kind}", (HttpContext http, string id, string kind) => Json(http, $"api/v1/games/{id}/sections/{kind}"));
app.MapGet("api/v1/articles", (HttpContext http) => Json(http, Page(http, "api/v1/articles")));
app.MapGet("api/v1/articles/{id}", (HttpContext http, string id) => Json(http, $"api/v1/articles/{id}"));

// A report is checked as the service checks it; the same Idempotency-Key gets the same receipt.
var receipts = new ConcurrentDictionary<string, ProblemReportReceipt>();
app.MapPost("api/v1/problem-reports", async (HttpContext http) =>
{
    if (!Guid.TryParse(http.Request.Headers["Idempotency-Key"], out var key)) return Results.BadRequest();
    ProblemReportDraft draft;
    try
    {
        draft = await JsonSerializer.DeserializeAsync<ProblemReportDraft>(http.Request.Body, PatchImportManifest.Json)
            ?? throw new InvalidDataException("Empty report");
        draft.Validate();
    }
    catch (Exception e) when (e is JsonException or InvalidDataException) { return Results.BadRequest(); }
    var receipt = receipts.GetOrAdd(key.ToString("D"), _ =>
    {
        var made = new ProblemReportReceipt("report-" + Guid.NewGuid().ToString("N"));
        Save($"received/problem-reports/{made.ReportId}.json", JsonSerializer.SerializeToUtf8Bytes(draft, PatchImportManifest.Json));
        return made;
    });
    return Results.Json(receipt, PatchImportManifest.Json, statusCode: StatusCodes.Status201Created);
});

// Each install key counts once: DIR/received/installs/{id}/ holds one file per key.
app.MapPost("api/v1/releases/{id}/installs", (HttpContext http, string id) =>
{
    if (!Guid.TryParse(http.Request.Headers["Idempotency-Key"], out var key)) return Results.BadRequest();
    Save($"received/installs/{id}/{key:D}", []);
    return Results.NoContent();
});

app.MapGet("api/v1/releases/{id}", (HttpContext http, string id) => Answer(http, $"api/v1/releases/{id}",
    () => Releases().Where(r => r.Release.ReleaseId == id).Select(r => new ReleaseReference(id, r.Reference)).FirstOrDefault()));
app.MapGet("api/v1/releases/{id}/download", (HttpContext http, string id, string role) => Answer(http, $"api/v1/releases/{id}/download",
    () => Releases().Where(r => r.Release.ReleaseId == id).Select(r => r.Release).FirstOrDefault() is { } release
        && release.Artifacts.SingleOrDefault(a => a.Role == role) is { } artifact
        ? new DownloadResolution(id, role, artifact.Target,
            // A release that requires private transfers gets a short-lived grant on this origin.
            role == "patch" && release.RequiredCapabilities.Contains("private-patch-transfers-v1")
                ? new TransferGrant(new Uri(new Uri($"{http.Request.Scheme}://{http.Request.Host}/"), artifact.Target.Url.AbsolutePath), DateTimeOffset.UtcNow.AddMinutes(15)) : null)
        : null));
// A patch's releases, newest first, PageSize a page; the cursor is the index of the next item.
const int PageSize = 20;
app.MapGet("api/v1/patches/{id}/releases", (HttpContext http, string id) => Answer(http, Page(http, $"api/v1/patches/{id}/releases"), () =>
{
    var releases = Releases().Where(r => r.Release.ProductId == id).OrderByDescending(r => r.Release.ReleaseSequence).ToArray();
    if (releases.Length == 0) return null;
    var start = int.TryParse(http.Request.Query["cursor"], out var at) ? at : 0;
    var items = releases.Skip(start).Take(PageSize).Select(r => new ReleaseSummary(r.Release.ReleaseId, id, r.Release.Version,
        r.Release.Revision, r.Release.ReleaseSequence, "published", r.PublishedAt,
        new ContentDocument(1, r.Release.ReleaseId, new LocaleInfo("en", "en"), []))).ToArray();
    return new ReleasePage(id, releases[0].Release.ReleaseSequence, null, items,
        start + PageSize < releases.Length ? (start + PageSize).ToString() : null);
}));

app.Run();

// Every target of the repository that reads as a release descriptor, with its reference.
IEnumerable<(ReleaseDescriptor Release, TargetReference Reference, DateTimeOffset PublishedAt)> Releases()
{
    var metadata = Under("releases/metadata/targets.json");
    if (metadata is null || !File.Exists(metadata)) yield break;
    using var targets = JsonDocument.Parse(File.ReadAllBytes(metadata));
    foreach (var target in targets.RootElement.GetProperty("targets").EnumerateObject())
    {
        var path = Under("releases/targets/" + target.Name);
        if (path is null || !target.Name.EndsWith(".json") || !File.Exists(path)) continue;
        ReleaseDescriptor release;
        try { release = ReleaseDocuments.Read<ReleaseDescriptor>(File.ReadAllBytes(path)); }
        catch (Exception e) when (e is JsonException or InvalidDataException) { continue; }
        if (release.ReleaseId is null || release.Artifacts is null) continue;
        yield return (release, new TargetReference(target.Name, new Uri("https://static.portal.example/releases/targets/" + target.Name),
            target.Value.GetProperty("length").GetInt64(), target.Value.GetProperty("sha256").GetString()!), File.GetLastWriteTimeUtc(path));
    }
}

// The data file at the route's path when there is one, else the computed answer, else 404.
IResult Answer(HttpContext http, string relative, Func<object?> compute)
{
    if (Under(relative + ".json") is { } file && File.Exists(file)) return Json(http, relative);
    return compute() is { } value ? Tagged(http, JsonSerializer.SerializeToUtf8Bytes(value, PatchImportManifest.Json)) : Results.NotFound();
}

// The data file for a path, or null when it would leave the data folder.
string? Under(string relative)
{
    var path = Path.GetFullPath(Path.Combine(data, relative));
    return path.StartsWith(data + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? path : null;
}

// The first page is "{name}", the page of cursor C is "{name}~C".
static string Page(HttpContext http, string name) =>
    http.Request.Query.TryGetValue("cursor", out var cursor) ? name + "~" + cursor : name;

// A data file's JSON, tagged as below; 404 when missing.
IResult Json(HttpContext http, string relative)
{
    var path = Under(relative + ".json");
    return path is null || !File.Exists(path) ? Results.NotFound() : Tagged(http, File.ReadAllBytes(path));
}

// JSON bytes with a strong ETag (their SHA-256), which the clients require; 304 when If-None-Match names it.
IResult Tagged(HttpContext http, byte[] bytes)
{
    var tag = "\"" + Convert.ToHexStringLower(SHA256.HashData(bytes)) + "\"";
    http.Response.Headers.ETag = tag;
    return http.Request.Headers.IfNoneMatch == tag
        ? Results.StatusCode(StatusCodes.Status304NotModified)
        : Results.Bytes(bytes, "application/json");
}

void Save(string relative, byte[] bytes)
{
    var path = Under(relative) ?? throw new BadHttpRequestException("Invalid path");
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllBytes(path, bytes);
}

// The answers' shapes, as the client reads them.
record DownloadResolution(string ReleaseId, string Role, TargetReference Target, TransferGrant? Transfer);
record TransferGrant(Uri Url, DateTimeOffset ExpiresAt);
