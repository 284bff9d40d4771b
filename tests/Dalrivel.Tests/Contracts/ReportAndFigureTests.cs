/*
 * Covers validation of a desktop timestamp response, problem report drafts, download figures and
 * asset pack summaries. Each test starts from one valid value and asserts that it passes. It then
 * changes one field and expects InvalidDataException or, for the draft, the exact message.
 */
using Dalrivel.Contracts;
using static Dalrivel.Tests.Fx;

namespace Dalrivel.Tests;

public class ReportAndFigureTests
{
    [Fact]
    public void FreshnessResponseMustMatchRequestAndBytes()
    {
        var bytes = Utf8("{\"version\":3000001}");
        var now = DateTimeOffset.UtcNow;
        DesktopTimestampResult result = new(3, H('c'), 3000001, now.AddDays(1), now.AddDays(2), Convert.ToBase64String(bytes), bytes.Length, Sha(bytes), true);
        // Validate checks the response against the request built from 3 and H('c') and returns the
        // decoded body bytes; the invalid list changes the version, puts expiry in the past, sets
        // refresh and expiry to the same instant, or alters the hash.
        Assert.Equal(bytes, result.Validate(new(3, H('c'))));
        foreach (var invalid in new[] { result with { Version = 4000000 }, result with { ExpiresAt = now.AddMinutes(-1) },
            result with { ExpiresAt = now.AddDays(3), OwnerRefreshAt = now.AddDays(3) }, result with { Sha256 = H('d') } })
            Assert.Throws<InvalidDataException>(() => invalid.Validate(new(3, H('c'))));
    }

    [Theory]
    [InlineData("", null)]
    [InlineData("logName", "Invalid report log")]
    [InlineData("sameLogOtherCase", "Invalid report log")]
    [InlineData("script", "Invalid report log")]
    [InlineData("tooLarge", "Report logs exceed 1 MiB")]
    [InlineData("ram", "Invalid system details")]
    [InlineData("controlChar", "Invalid problem report")]
    public void ProblemReportDraftValidation(string fault, string? message)
    {
        // Log text may hold CR, LF and tab, and a log may be empty; DALRIVEL.log and
        // DALRIVEL-2.log are accepted here, while DALRIVEL-5.log is refused.
        ProblemReportDraft d = new("game1", "Crash on start", "1.0", [new("DALRIVEL.log", "line\r\n\tok"), new("DALRIVEL-2.log", "")], "2.0", new("Windows 11", "cpu", "gpu", 16));
        // In tooLarge, é takes 2 UTF-8 bytes, so each log is 600,000 bytes and the pair is
        // 1,200,000, above 1,048,576; the pair holds only 600,000 characters, so a character count
        // would pass.
        d = fault switch
        {
            "logName" => d with { Logs = [new("DALRIVEL-5.log", "x")] },
            "sameLogOtherCase" => d with { Logs = [d.Logs[0], new("dalrivel.log", "x")] },
            "script" => d with { Logs = [new("DALRIVEL.log", "a < Script src=x>")] },
            "tooLarge" => d with { Logs = [new("DALRIVEL.log", new string('é', 300_000)), new("DALRIVEL-2.log", new string('é', 300_000))] },
            "ram" => d with { System = d.System! with { RamGiB = -1 } },
            "controlChar" => d with { Message = "bad\u0007" },
            _ => d,
        };
        Assert.Equal(message, Record.Exception(d.Validate)?.Message);
    }

    [Fact]
    public void PublicDownloadsCountInstallsOnlyForPatches()
    {
        Assert.Equal(10, new DownloadStatistics("p", 10, 5, null).PublicDownloads(false));
        Assert.Equal(15, new DownloadStatistics("p", 10, 5, null).PublicDownloads(true));
        // 9,000,000,000,000,000 plus 10,000,000,000,000 is 9,010,000,000,000,000, above 2^53−1, so
        // the result is clamped to 9,007,199,254,740,991; only an overflow of long itself throws.
        Assert.Equal(9007199254740991L, new DownloadStatistics("p", 9_000_000_000_000_000, 10_000_000_000_000, null).PublicDownloads(true));
        Assert.Throws<OverflowException>(() => new DownloadStatistics("p", long.MaxValue, 1, null).PublicDownloads(true));
    }

    [Fact]
    public void AssetPackSummariesAndSectionKinds()
    {
        AssetPackSummary pack = new("pack1", "r1", "1.0", "Art", "Textures", "Install after the patch", ["b1"], new("pack1.zip", 10, H('e')));
        AssetPackSummary.Validate([pack]);
        // Refused: two ids differing only in case, a .rar archive, an archive name with a folder,
        // and a zero length.
        foreach (var invalid in new[] { new[] { pack, pack with { ProductId = "PACK1" } }, [pack with { Archive = new("pack1.rar", 10, H('e')) }],
            [pack with { Archive = new("a/pack1.zip", 10, H('e')) }], [pack with { Archive = pack.Archive with { Length = 0 } }] })
            Assert.Throws<InvalidDataException>(() => AssetPackSummary.Validate(invalid));
        Assert.True(GameSectionKinds.Contains("whatsNext"));
        Assert.False(GameSectionKinds.Contains("Gallery"));
    }
}
