using System.Text.Json;
using Dalrivel.Client;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Tests.Client;

/// <summary>
/// Content, media, report and install jobs through DesktopEndpoints against the stand-in service.
/// </summary>
[Collection("service")]
public sealed class ContentTests(ServiceFixture service) : IDisposable
{
    /// <summary>
    /// Every fixture is written in this one locale, so a request for any other locale meets a
    /// mismatch.
    /// </summary>
    private static readonly LocaleInfo En = new("en", "en");
    /// <summary>
    /// Twelve bytes in all; the image tests declare lengths relative to Png.Length.
    /// </summary>
    private static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3, 4];
    /// <summary>
    /// One cache folder per test instance, deleted with its contents in Dispose.
    /// </summary>
    private readonly string local = Directory.CreateTempSubdirectory("dalrivel-content-").FullName;

    public void Dispose() => Directory.Delete(local, true);

    /// <summary>
    /// The id fills both of the first two fields, and every summary is in En.
    /// </summary>
    private static GameSummary Summary(string id) => new(id, id, "Game " + id, "Summary", "released", [], En);
    /// <summary>
    /// Uses ServiceFixture.Json, so anonymous objects become the same JSON elements that blocks and
    /// section items hold on the wire.
    /// </summary>
    private static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, ServiceFixture.Json);
    private static ContentDocument Document(params object[] blocks) => new(1, "rev1", En, [.. blocks.Select(Element)]);
    private object Asset(string path, string type, long length) => new
    {
        url = new Uri(service.Origin, path).AbsoluteUri, mediaType = type, length, width = 4, height = 3, alt = "Alt " + path
    };
    /// <summary>
    /// The typed counterpart of Asset, for calling the media client directly.
    /// </summary>
    private ContentAsset MediaAsset(string path, string type, long length) =>
        new(new Uri(service.Origin, path), type, length, 4, 3, "alt", "");

    /// <summary>
    /// The first page has generation 7 and cursor "p2". The defaults give a second page of the same
    /// generation with no cursor, which ends paging; generation 8 or cursor "p2" turn it into a
    /// mixed or looping catalog.
    /// </summary>
    private void Catalog(long secondGeneration = 7, string? secondCursor = null)
    {
        service.Write("api/v1/capabilities.json", new Capabilities(1, ["game-sections-v1", "optional-asset-packs-v1"], ["en"], new()));
        service.Write("api/v1/games.json", new ContentPage<GameSummary>(7, [Summary("g1")], "p2"));
        // The stub's paging convention: a request with cursor=p2 is answered from
        // "{name}~p2.json".
        service.Write("api/v1/games~p2.json", new ContentPage<GameSummary>(secondGeneration, [Summary("g2")], secondCursor));
    }

    /// <summary>An overview of g1 with all four section kinds, written for the requested game id.</summary>
    private void Overview(string path = "g1", string featureKind = "features", string featureTitle = "Widescreen")
    {
        // Every section is at revision rev1 in En.
        GameSection Section(string kind, params object[] items) => new(kind, "rev1", En, [.. items.Select(Element)]);
        // The path picks which game's route serves the file, while the summary inside always says
        // g1. Writing under "g9" therefore serves an overview that claims another game, and
        // featureKind replaces the "features" key with a kind of the caller's choosing.
        service.Write($"api/v1/games/{path}/overview.json", new GameEntryOverview(7, "rev1", Summary("g1"), "Sub", Document(),
            new()
            {
                [featureKind] = Section(featureKind, new { icon = "star", title = featureTitle, description = "16:9" }),
                ["changelog"] = Section("changelog", new { id = "c1", title = "Update", markdown = "Fixed", releaseId = "r1", version = "1.1", date = "2026-01-02" }),
                ["whatsNext"] = Section("whatsNext", new { id = "n1", title = "Next", description = "Soon" }),
                ["gallery"] = Section("gallery", new { type = "image", image = Asset("media/shot.png", "image/png", Png.Length) })
            }));
    }

    [Fact]
    public async Task BrowsesTheCatalog()
    {
        Catalog();
        Overview();
        service.Write("api/v1/games/g1.json", new GameDetail(Summary("g1"), Document(), [new("p1", "g1", "p-one", "Patch", "Fixes")]));
        service.Write("api/v1/games/g1/asset-packs.json", new[]
        {
            new AssetPackSummary("hd-textures", "hd-1", "1.0", "HD textures", "", "", ["build1"], new("hd.zip", 10, new string('a', 64)))
        });
        service.Write("api/v1/games/g1/sections/features.json", new GameSectionResponse(7, "g1",
            new("features", "rev1", En, [Element(new { icon = "star", title = "Widescreen", description = "16:9" })])));
        var article = new ArticleSummary("a1", "news", "News", "Summary", DateTimeOffset.UnixEpoch, En);
        service.Write("api/v1/articles.json", new ContentPage<ArticleSummary>(3, [article], null));
        service.Write("api/v1/articles/a1.json", new ArticleDetail(article, Document(
            new { type = "text", markdown = "Hello", title = "Intro" },
            new { type = "video", poster = Asset("media/poster.png", "image/png", 10), source = new { asset = Asset("media/clip.mp4", "video/mp4", 100) } },
            new { type = "poll" })));

        // One client and one cache folder serve every read in this test.
        using var client = DesktopEndpoints.CreateContent();
        var content = new DesktopContent(client, local);
        var games = await content.Games("en", default);
        // Both pages are joined in order: g1 from the first page, then g2 from the page that
        // cursor "p2" named, whose null cursor ends the list.
        Assert.Equal(["g1", "g2"], games.Value.Select(g => g.GameId));
        Assert.False(games.Offline);
        // A fresh answer is stamped with the time it was saved, within the last minute here.
        Assert.InRange(games.SavedAt, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
        Assert.Equal("p1", (await content.Game("g1", "en", default)).Value.Patches.Single().PatchId);
        var overview = (await content.Overview("g1", "en", default)).Value;
        Assert.Equal("Widescreen", GameOverviewPresentation.Features(overview).Single().Title);
        Assert.Equal("1.1", GameOverviewPresentation.Changes(overview, "c1").Single().Version);
        // The whatsNext item written above carries no icon, so "fixes" is the value the
        // presentation supplies.
        Assert.Equal("fixes", GameOverviewPresentation.WhatsNext(overview).Single().Icon);
        Assert.Equal(new Uri(service.Origin, "media/shot.png"), GameOverviewPresentation.Gallery(overview).Single().Assets!.Single().Url);
        Assert.Equal("hd-textures", (await content.AssetPacks("g1", "en", default)).Value.Single().ProductId);
        Assert.Equal("features", (await client.GameSection("g1", "features")).Section.Kind);
        var listed = (await client.Articles()).Items.Single();
        var blocks = DesktopContent.Present((await client.Article(listed.ArticleId)).Content);
        // The poll block has a type the presenter does not know; it is kept as "unsupported"
        // rather than dropped.
        Assert.Equal(["text", "video", "unsupported"], blocks.Select(b => b.Type));
        // The poster stands for the stream, so it carries the video's alt text.
        Assert.Equal("Alt media/clip.mp4", blocks[1].Assets!.Single().Alt);
        // The video block's items hold the stream's absolute address, not the poster's.
        Assert.Equal([new Uri(service.Origin, "media/clip.mp4").AbsoluteUri], blocks[1].Items!);
    }

    /// <summary>
    /// Generation 8 on the second page differs from 7 on the first; cursor "p2" on the page named
    /// "p2" points back to itself.
    /// </summary>
    [Theory]
    [InlineData(8, null, "Catalog generation changed during paging")]
    [InlineData(7, "p2", "Repeated content cursor")]
    public async Task RefusesAMixedOrLoopingCatalog(long secondGeneration, string? secondCursor, string reason)
    {
        Catalog(secondGeneration, secondCursor);
        using var client = DesktopEndpoints.CreateContent();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new DesktopContent(client, local).Games("en", default));
        Assert.Equal(reason, error.Message);
    }

    /// <summary>
    /// Cases: an overview served for g9 that claims g1; a request in "ru" for an overview in en;
    /// "trailers" in place of "features"; a feature title of 101 characters.
    /// </summary>
    [Theory]
    [InlineData("g9", "en", "features", "Widescreen", "Invalid game overview")]
    [InlineData("g1", "ru", "features", "Widescreen", "Invalid game overview")]
    [InlineData("g1", "en", "trailers", "Widescreen", "Invalid game overview")]
    [InlineData("g1", "en", "features", "", "Invalid game section text")]
    public async Task RejectsAnOverviewOfAnotherGameLocaleOrShape(string id, string locale, string kind, string title, string reason)
    {
        Catalog();
        // An empty title stands for one too long to display.
        Overview(id, kind, title.Length > 0 ? title : new string('x', 101));
        using var client = DesktopEndpoints.CreateContent();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new DesktopContent(client, local).Overview(id, locale, default));
        Assert.Equal(reason, error.Message);
    }

    [Fact]
    public async Task AGameWithoutAnOverviewHasNone()
    {
        Catalog();
        using var client = DesktopEndpoints.CreateContent();
        // No data file exists for this game, so the stub answers 404; the client reports no
        // overview rather than a failure or an offline copy.
        var overview = await new DesktopContent(client, local).Overview("no-overview", "en", default);
        Assert.Null(overview.Value);
        Assert.False(overview.Offline);
    }

    [Fact]
    public async Task ServesTheLastCopyOfflineWhenTheServiceIsDown()
    {
        Catalog();
        using var client = DesktopEndpoints.CreateContent();
        var fresh = await new DesktopContent(client, local).Games("en", default);
        // The same cache folder is reused after the stop, so the copy saved by the fresh read is
        // the one served.
        service.Stop();
        try
        {
            var offline = await new DesktopContent(client, local).Games("en", default);
            Assert.True(offline.Offline);
            Assert.Equal(fresh.Value.Select(g => g.GameId), offline.Value.Select(g => g.GameId));
            // An offline answer's SavedAt is the write time of the cached file, not the time of
            // the read.
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(local, "games-en.json")), offline.SavedAt.UtcDateTime);
            // Without a cached copy the failure reaches the caller.
            await Assert.ThrowsAsync<HttpRequestException>(() => new DesktopContent(client, Path.Combine(local, "empty")).Games("en", default));
        }
        finally { service.Start(); }
    }

    [Fact]
    public async Task ARejectedOverviewLeavesTheCachedOne()
    {
        Catalog();
        Overview();
        using var client = DesktopEndpoints.CreateContent();
        var content = new DesktopContent(client, local);
        await content.Overview("g1", "en", default);
        // The rewritten overview has a title of 101 characters, so the next answer is rejected and
        // the earlier cached copy comes back, marked Offline.
        Overview(featureTitle: new string('x', 101));
        var kept = await content.Overview("g1", "en", default);
        Assert.True(kept.Offline);
        Assert.Equal("Widescreen", GameOverviewPresentation.Features(kept.Value).Single().Title);
    }

    /// <summary>Answers every request with the capabilities document under the given entity tag.</summary>
    private sealed class Tagged(string tag) : HttpMessageHandler
    {
        /// <summary>
        /// No network: every request gets the same capabilities document under the given tag.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
            {
                Headers = { ETag = System.Net.Http.Headers.EntityTagHeaderValue.Parse(tag) },
                Content = System.Net.Http.Json.JsonContent.Create(new Capabilities(1, ["game-sections-v1"], ["en"], new()))
            });
    }

    [Fact]
    public async Task ReadsAnyStrongRevisionTagAndRefusesAWeakOne()
    {
        // A strong tag whose value merely starts with W is accepted; only the "W/" prefix marks a
        // tag as weak.
        using var strong = new PublicContentClient(new("https://api.test/"), new Tagged("\"Wk9\""));
        Assert.Equal(["en"], (await strong.Capabilities()).Locales);
        using var weak = new PublicContentClient(new("https://api.test/"), new Tagged("W/\"k9\""));
        Assert.Equal("Unsafe revision fingerprint", (await Assert.ThrowsAsync<InvalidDataException>(() => weak.Capabilities())).Message);
    }

    [Fact]
    public async Task FetchesACatalogImage()
    {
        service.Write("media/shot.png", Png);
        using var media = DesktopEndpoints.CreateMedia();
        // The bytes returned are exactly those served.
        Assert.Equal(Png, await media.Image(MediaAsset("media/shot.png", "image/png", Png.Length), default));
    }

    /// <summary>
    /// Cases: a type outside the policy; a declared length one byte longer than served; a declared
    /// length one byte shorter than served.
    /// </summary>
    [Theory]
    [InlineData("image/gif", 0, "Image is outside desktop media policy")]
    [InlineData("image/png", 1, "Image length mismatch")]
    [InlineData("image/png", -1, "Image exceeds declared length")]
    public async Task RefusesAnImageOutsideItsDeclaration(string type, int extra, string reason)
    {
        service.Write("media/shot.png", Png);
        using var media = DesktopEndpoints.CreateMedia();
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => media.Image(MediaAsset("media/shot.png", type, Png.Length + extra), default));
        Assert.Equal(reason, error.Message);
    }

    [Fact]
    public void AllowsOnlyTheDistributionOriginsAndVideoTypes()
    {
        using var media = DesktopEndpoints.CreateMedia();
        var clip = MediaAsset("media/clip.mp4", "video/mp4", 100);
        Assert.True(media.Allows(clip.Url));
        Assert.False(media.Allows(new Uri("https://elsewhere.example/a.png")));
        // Same host and path, but plain http is refused.
        Assert.False(media.Allows(new UriBuilder(clip.Url) { Scheme = "http" }.Uri));
        Assert.True(media.AllowsVideo(clip));
        // The origin is allowed, but the media type is not one of those accepted for video.
        Assert.False(media.AllowsVideo(clip with { MediaType = "video/x-msvideo" }));
        Assert.False(media.AllowsVideo(clip with { Url = new("https://elsewhere.example/clip.mp4") }));
    }

    [Fact]
    public async Task SendsAProblemReportWithTheGameLogs()
    {
        Directory.CreateDirectory(Path.Combine(local, "bin"));
        File.WriteAllText(Path.Combine(local, "bin", "DALRIVEL.log"), "started\ntoken=abc\n");
        // Catalog here is a type constructed with new, not the Catalog method above; the logs are
        // collected from the local folder as if it were the game folder.
        var logs = PatchReportLogs.Collect(local, new Catalog("g1", "Game", "1.0", [], [new("bin/fix.dll", new string('a', 64))]));
        var draft = new ProblemReportDraft("g1", "Crashes on start", "1.0", logs);
        var operation = Guid.NewGuid();
        using var reports = DesktopEndpoints.CreateReports();
        // The stub keeps receipts by Idempotency-Key, so a resend of the same operation returns
        // the first receipt, and the draft is saved only once.
        var receipt = await reports.Send(draft, operation);
        // A retry with the same operation gets the same receipt; another operation is another report.
        Assert.Equal(receipt, await reports.Send(draft, operation));
        Assert.NotEqual(receipt.ReportId, (await reports.Send(draft, Guid.NewGuid())).ReportId);
        // The stub saves a draft under received/problem-reports/{ReportId}.json when it first
        // creates that receipt.
        var received = JsonSerializer.Deserialize<ProblemReportDraft>(File.ReadAllBytes(
            Path.Combine(service.Data, "received", "problem-reports", receipt.ReportId + ".json")), PatchImportManifest.Json)!;
        Assert.Equal("DALRIVEL.log", received.Logs.Single().Name);
        Assert.Equal("started\ntoken=[redacted]\n", received.Logs.Single().Text);
    }

    [Fact]
    public async Task RefusesAReportBeforeSendingIt()
    {
        using var reports = DesktopEndpoints.CreateReports();
        // A blank title fails validation, and Guid.Empty is refused as an operation id; both
        // happen before anything is sent.
        await Assert.ThrowsAsync<InvalidDataException>(() => reports.Send(new("g1", " ", "1.0", []), Guid.NewGuid()));
        await Assert.ThrowsAsync<ArgumentException>(() => reports.Send(new("g1", "Crash", "1.0", []), Guid.Empty));
    }

    [Fact]
    public async Task CountsAnInstallOncePerOperation()
    {
        using var client = DesktopEndpoints.CreateContent();
        var log = new AppLog(local);
        var operation = Guid.NewGuid();
        // The stub writes one file per key under received/installs/{id}, so the repeated operation
        // overwrites its file and the count is two.
        await InstallStatistics.TryRecord(client, "counted", operation, log);
        await InstallStatistics.TryRecord(client, "counted", operation, log);
        await InstallStatistics.TryRecord(client, "counted", Guid.NewGuid(), log);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(service.Data, "received", "installs", "counted")).Length);
    }

    [Fact]
    public async Task AnUncountedInstallNeverFailsItsCaller()
    {
        using var client = DesktopEndpoints.CreateContent();
        // With the service stopped, TryRecord must complete without throwing; the skip shows only
        // in dalrivel.log under the local folder.
        service.Stop();
        try { await InstallStatistics.TryRecord(client, "uncounted", Guid.NewGuid(), new AppLog(local)); }
        finally { service.Start(); }
        Assert.Contains("statistics.install_skipped", File.ReadAllText(Path.Combine(local, "dalrivel.log")));
    }
}
