using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;

/// <summary>
/// Where the service says a release artifact can be fetched: the signed target of that role, and
/// for a patch that needs one, a private transfer.
/// </summary>
public sealed record DownloadResolution(string ReleaseId, string Role, TargetReference Target, ArtifactTransferGrant? Transfer = null);

/// <summary>
/// A private transfer of a patch artifact: a URL that fetches it until the grant expires.
/// </summary>
public sealed record ArtifactTransferGrant(Uri Url, DateTimeOffset ExpiresAt)
{
    public void Validate(DateTimeOffset now) =>
        ReleaseDocuments.Require(Url is { IsAbsoluteUri: true, Scheme: "https", UserInfo.Length: 0, Fragment.Length: 0 } &&
            ExpiresAt > now, "Private patch transfer expired or unusable; refresh the download");
}

/// <summary>
/// A finished artifact in the transfer folder, matching its authenticated length and SHA-256.
/// </summary>
public sealed record DownloadedArtifact(string Path, string Sha256, long Length);

/// <summary>
/// Fetches release artifacts into one folder, named by their SHA-256: "&lt;sha256&gt;.json" records
/// the owner, "&lt;sha256&gt;.partial" grows while downloading and is resumed by a later call,
/// "&lt;sha256&gt;.archive" is the finished artifact, "&lt;sha256&gt;.lock" is held for the whole
/// operation and "&lt;sha256&gt;.invalid-&lt;guid&gt;" keeps bytes that did not match.
/// </summary>
public sealed class ArtifactTransfer(string directory, ContentDistribution<Uri> distribution, AppLog log) : IDisposable
{
    private readonly HttpClient http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        // No client-wide timeout; a large artifact is bounded by the caller's cancellation.
        Timeout = Timeout.InfiniteTimeSpan
    };

    /// <summary>
    /// Without a grant, the target's path is fetched from each origin of the distribution in turn;
    /// with one, only through the grant's URL. Bytes that do not match the target are retired as
    /// invalid and the download fails.
    /// </summary>
    public async Task<DownloadedArtifact> Download(TargetReference target, CancellationToken ct,
        IProgress<TransferProgress>? progress = null, ArtifactTransferGrant? grant = null)
    {
        ReleaseDocuments.Validate(target);
        var folder = FolderPaths.Normalize(directory);
        SafePath.NoLinks(folder);
        Directory.CreateDirectory(folder);
        var stem = target.Sha256;
        // Held with FileShare.None, so a second transfer or a removal of the same artifact fails to
        // open it rather than sharing the partial file.
        await using var operationLock = new FileStream(SafePath.Under(folder, stem + ".lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var archive = SafePath.Under(folder, stem + ".archive");
        var partial = SafePath.Under(folder, stem + ".partial");
        var owner = SafePath.Under(folder, stem + ".json");
        var artifact = new CachedArtifact(target.Sha256, target.Length);
        // The owner record comes first, because download storage refuses cached bytes that have
        // none.
        if (!File.Exists(owner)) JsonStore.Write(owner, artifact);
        else ReleaseDocuments.Require(JsonStore.Read<CachedArtifact>(owner) == artifact, "Download ownership changed");
        if (File.Exists(archive))
        {
            if (await Matches(archive, target, ct)) return new(archive, target.Sha256, target.Length);
            Retire(folder, archive, stem);
        }
        var sources = grant is null
            ? distribution.Select(origin => new Uri(origin, target.Url.PathAndQuery)).ToArray()
            : [grant.Url];
        for (var i = 0; ; i++)
        {
            try { await Fetch(sources[i], partial, target, progress, ct); break; }
            catch (Exception error) when (error is HttpRequestException or IOException && i + 1 < sources.Length)
            {
                log.Write(LogLevel.Warning, $"transfer.origin_failed sha256={stem} error={error.GetType().Name} recovery=next-origin");
            }
        }
        if (!await Matches(partial, target, ct))
        {
            Retire(folder, partial, stem);
            throw new InvalidDataException("Downloaded artifact differs from its authenticated target");
        }
        File.Move(partial, archive);
        log.Write(LogLevel.Info, $"transfer.ready sha256={stem} bytes={target.Length}");
        return new(archive, target.Sha256, target.Length);
    }

    /// <summary>
    /// Completes the partial file from one source. A partial file is continued with a range
    /// request; a source that answers with the whole artifact starts it over. A transfer cut short
    /// keeps its partial file for the next attempt.
    /// </summary>
    private async Task Fetch(Uri source, string partial, TargetReference target, IProgress<TransferProgress>? progress,
        CancellationToken ct)
    {
        var offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (offset >= target.Length) return;
        using var request = new HttpRequestMessage(HttpMethod.Get, source);
        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var resumed = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent;
        if (resumed) ReleaseDocuments.Require(response.Content.Headers.ContentRange?.From == offset, "Resumed transfer starts elsewhere");
        else offset = 0;
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write,
            FileShare.None, 65536, true);
        var buffer = new byte[65536];
        for (int read; offset < target.Length && (read = await input.ReadAsync(buffer, ct)) > 0;)
        {
            // Bytes past the authenticated length are never written; the hash decides the rest.
            var kept = (int)Math.Min(read, target.Length - offset);
            await output.WriteAsync(buffer.AsMemory(0, kept), ct);
            offset += kept;
            progress?.Report(new TransferProgress(offset, target.Length, "Downloading"));
        }
        await output.FlushAsync(ct);
        output.Flush(flushToDisk: true);
        if (offset < target.Length) throw new IOException("Transfer ended early; the next attempt resumes it");
    }

    private static async Task<bool> Matches(string path, TargetReference target, CancellationToken ct)
    {
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        return input.Length == target.Length && Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct)) == target.Sha256;
    }

    private void Retire(string folder, string path, string stem)
    {
        File.Move(path, SafePath.Under(folder, stem + ".invalid-" + Guid.NewGuid().ToString("N")));
        log.Write(LogLevel.Warning, $"transfer.invalid sha256={stem} recovery=download-again");
    }

    /// <summary>
    /// Deletes every file of one cached artifact, its owner record last, under its lock.
    /// </summary>
    public static Task RemoveCached(string directory, CachedArtifact artifact, CancellationToken ct = default) => Task.Run(() =>
    {
        ReleaseDocuments.Require(ReleaseDocuments.Hash(artifact.Sha256), "Invalid cached artifact");
        var folder = FolderPaths.Normalize(directory);
        if (!Directory.Exists(folder)) return;
        SafePath.NoLinks(folder);
        var stem = artifact.Sha256;
        using var operationLock = new FileStream(SafePath.Under(folder, stem + ".lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        // Cached bytes without their owner record are refused as unknown, so the record goes
        // last.
        foreach (var file in Directory.EnumerateFiles(folder, stem + ".invalid-*").ToArray()
            .Concat([SafePath.Under(folder, stem + ".archive"), SafePath.Under(folder, stem + ".partial"), SafePath.Under(folder, stem + ".json")]))
        {
            ct.ThrowIfCancellationRequested();
            File.Delete(file);
        }
    }, ct);

    public void Dispose() => http.Dispose();
}
