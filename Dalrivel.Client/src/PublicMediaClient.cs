/*
 * Downloads catalog images and checks video URLs against a fixed set of HTTPS origins and media
 * limits. Image checks the asset's declared type, size and dimensions, then takes one of two
 * transfer slots. It reads the body under a 30-second deadline and requires the body length to
 * match the declared length exactly.
 */
using System.Net.Http.Headers;
using Dalrivel.Contracts;

namespace Dalrivel.Client;

/// Transfers only catalog images through transparent HTTPS content edges.
public sealed class PublicMediaClient : IDisposable
{
    /// <summary>
    /// Holds scheme, host and port strings compared case-insensitively. Paths in the configured
    /// origins are ignored.
    /// </summary>
    private readonly HashSet<string> origins;
    private readonly HttpClient http;
    /// <summary>
    /// At most two image transfers run at once. Other callers wait here.
    /// </summary>
    private readonly SemaphoreSlim transfers = new(2);

    public PublicMediaClient(IEnumerable<Uri> origins, HttpMessageHandler? handler = null)
    {
        this.origins = origins.Select(u => u.GetLeftPart(UriPartial.Authority))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        http = new System.Net.Http.HttpClient(handler ?? new System.Net.Http.SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public bool Allows(Uri uri) => uri.Scheme == "https" && uri.UserInfo.Length == 0 &&
        origins.Contains(uri.GetLeftPart(UriPartial.Authority));

    /// <summary>
    /// A video needs an allowed URL, an MP4 or WebM type, a length between 1 byte and 512 MiB, and
    /// both dimensions between 1 and 16384.
    /// </summary>
    public bool AllowsVideo(ContentAsset asset) => Allows(asset.Url) &&
        asset.MediaType is "video/mp4" or "video/webm" &&
        asset.Length is > 0 and <= 512L * 1024 * 1024 &&
        asset.Width is > 0 and <= 16384 && asset.Height is > 0 and <= 16384;

    /// <summary>
    /// Only the exact video URL, or the poster's URL when a poster exists, may be requested.
    /// </summary>
    public bool AllowsVideoRequest(Uri uri, ContentAsset video, ContentAsset? poster) =>
        Allows(uri) && (uri == video.Url || poster is not null && uri == poster.Url);

    public async Task<byte[]> Image(ContentAsset asset, CancellationToken ct)
    {
        // The limits are 20 MiB and 40 million pixels. For example, 8000x5000 is exactly
        // 40,000,000 and passes, while 8001x5000 fails. The long cast keeps the product from
        // overflowing int.
        if (!Allows(asset.Url) || asset.Length is <= 0 or > 20L * 1024 * 1024 ||
            asset.Width <= 0 || asset.Height <= 0 || asset.MediaType is not ("image/png" or "image/jpeg" or "image/webp") ||
            (long)asset.Width * asset.Height > 40_000_000)
            throw new InvalidDataException("Image is outside desktop media policy");
        await transfers.WaitAsync(ct);
        try
        {
            // The deadline applies only once a transfer slot has been acquired.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(30));
            ct = deadline.Token;
            using var response = await http.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            using var bytes = new MemoryStream();
            await using var body = await response.Content.ReadAsStreamAsync(ct);
            var buffer = new byte[65536];
            for (int read; (read = await body.ReadAsync(buffer, ct)) > 0;)
            {
                // Reading stops as soon as the body would exceed the declared length.
                if (bytes.Length + read > asset.Length) throw new InvalidDataException("Image exceeds declared length");
                bytes.Write(buffer, 0, read);
            }
            // A short body is rejected as well, so the result is always exactly asset.Length
            // bytes.
            if (bytes.Length != asset.Length)
                throw new InvalidDataException("Image length mismatch");
            return bytes.ToArray();
        }
        finally { transfers.Release(); }
    }

    public void Dispose()
    {
        http.Dispose();
        transfers.Dispose();
    }
}
