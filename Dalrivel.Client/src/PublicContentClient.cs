/*
 * Reads public catalog metadata over HTTPS and records install counts. Every GET goes through
 * Read, which runs one request at a time under a semaphore. Read sends conditional requests using
 * ETags it has stored in an in-memory cache keyed by request path, and decodes the JSON body. A
 * 304 response reuses the cached body. RecordInstall is separate: it POSTs under a short deadline
 * with at most one retry.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Client;

/// <summary>
/// Carries the HTTP status alongside a short error code, which becomes the exception message.
/// </summary>
public sealed class PublicApiException(HttpStatusCode status, string code) : Exception(code)
{
    public HttpStatusCode Status { get; } = status;
}

public sealed class PublicContentClient : IDisposable, IReleaseAvailability, IReleaseHistory, IInstallStatistics
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    /// <summary>
    /// Allows only one Read at a time, which also serializes every access to the cache dictionary.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Maps each relative request path, query string included, to the strong ETag and raw body
    /// bytes from the last full response.
    /// </summary>
    private readonly Dictionary<string, (string Fingerprint, byte[] Body)> cache = new();

    public PublicContentClient(Uri origin, HttpMessageHandler? handler = null)
    {
        if (origin.Scheme != "https" || origin.UserInfo.Length > 0 || origin.Query.Length > 0 ||
            origin.Fragment.Length > 0 || origin.AbsolutePath != "/")
            throw new ArgumentException("Configure an HTTPS API origin, without credentials or a path", nameof(origin));
        http = new HttpClient(handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        })
        {
            // There is no client-wide timeout, so each call is bounded only by the caller's token
            // or, in RecordInstall, by its own deadline.
            BaseAddress = origin, Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
    }

    public Task<Capabilities> Capabilities(CancellationToken ct = default) =>
        Read<Capabilities>("api/v1/capabilities", ct);

    public async Task RecordInstall(string releaseId, Guid operationId, CancellationToken ct = default)
    {
        if (operationId == Guid.Empty) throw new ArgumentException("An install operation UUID is required", nameof(operationId));
        // Telemetry is supplementary and must not stall downloads on a
        // slow edge. One bounded retry; an unobservable count is the compatible
        // no-count result, not a persistent client queue.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 3-second deadline covers both attempts and the 150 ms pause between them.
        deadline.CancelAfter(TimeSpan.FromSeconds(3));
        // The loop runs at most twice. On the second pass every path either returns, or throws
        // because the filters require attempt 0.
        for (int attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post, "api/v1/releases/" + Uri.EscapeDataString(releaseId) + "/installs");
            request.Headers.Add("Idempotency-Key", operationId.ToString("D"));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            try
            {
                using var response = await http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                if (response.StatusCode == HttpStatusCode.NoContent) return;
                // Only the first attempt retries, and only on 502, 503 or 504. Any other non-204
                // status throws.
                if (attempt == 0 && response.StatusCode is HttpStatusCode.BadGateway
                        or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
                    await Task.Delay(150, deadline.Token);
                else throw new PublicApiException(response.StatusCode, "install_count_not_recorded");
            }
            catch (Exception error) when (attempt == 0 && IsTransientReadFailure(error))
            {
                // The exception filter does not match the PublicApiException thrown above, so that
                // exception propagates. Cancellation from the deadline also propagates.
                await Task.Delay(150, deadline.Token);
            }
        }
    }

    public Task<ReleasePage> PatchHistory(
        string patchId, string locale = "en", string? cursor = null,
        CancellationToken ct = default) =>
        Read<ReleasePage>("api/v1/patches/" + Uri.EscapeDataString(patchId) +
            "/releases" + Query(("locale", locale), ("cursor", cursor)), ct);

    public Task<ReleaseReference> ReleaseReference(string releaseId, CancellationToken ct = default) =>
        Read<ReleaseReference>("api/v1/releases/" + Uri.EscapeDataString(releaseId), ct);

    /// <summary>
    /// Download resolutions are passed noStore, so they are never cached and every call refetches
    /// the full body.
    /// </summary>
    public Task<DownloadResolution> Resolve(string releaseId, string role, CancellationToken ct = default) =>
        Read<DownloadResolution>("api/v1/releases/" + Uri.EscapeDataString(releaseId) +
            "/download" + Query(("role", role)), ct, true);

    public Task<ContentPage<GameSummary>> Games(string locale = "en", string? search = null, string? status = null,
        string? cursor = null, CancellationToken ct = default) => Read<ContentPage<GameSummary>>(
        "api/v1/games" + Query(("locale", locale), ("q", search), ("status", status), ("cursor", cursor)), ct);

    public Task<GameDetail> Game(string id, string locale = "en", CancellationToken ct = default) =>
        Read<GameDetail>("api/v1/games/" + Uri.EscapeDataString(id) + Query(("locale", locale)), ct);

    public Task<AssetPackSummary[]> AssetPacks(string gameId, string locale = "en", CancellationToken ct = default) =>
        Read<AssetPackSummary[]>("api/v1/games/" + Uri.EscapeDataString(gameId) +
            "/asset-packs" + Query(("locale", locale)), ct);

    public Task<GameEntryOverview> GameOverview(
        string id, string locale = "en", long? generation = null, CancellationToken ct = default) =>
        Read<GameEntryOverview>("api/v1/games/" + Uri.EscapeDataString(id) + "/overview" +
            Query(("locale", locale), ("generation", generation?.ToString(System.Globalization.CultureInfo.InvariantCulture))), ct);

    public Task<GameSectionResponse> GameSection(
        string id, string kind, string locale = "en", long? generation = null,
        CancellationToken ct = default) =>
        Read<GameSectionResponse>("api/v1/games/" + Uri.EscapeDataString(id) + "/sections/" + Uri.EscapeDataString(kind) +
            Query(("locale", locale), ("generation", generation?.ToString(System.Globalization.CultureInfo.InvariantCulture))), ct);

    public Task<ContentPage<ArticleSummary>> Articles(string locale = "en", string? cursor = null,
        CancellationToken ct = default) => Read<ContentPage<ArticleSummary>>("api/v1/articles" +
        Query(("locale", locale), ("cursor", cursor)), ct);

    public Task<ArticleDetail> Article(string id, string locale = "en", CancellationToken ct = default) =>
        Read<ArticleDetail>("api/v1/articles/" + Uri.EscapeDataString(id) + Query(("locale", locale)), ct);

    /// <summary>
    /// Null values are dropped. For example, ("locale","en") and ("cursor",null) give "?locale=en";
    /// if every value is null, the result is just "?".
    /// </summary>
    private static string Query(params (string Name, string? Value)[] values) => "?" + string.Join('&', values
        .Where(x => x.Value is not null)
        .Select(x => x.Name + "=" + Uri.EscapeDataString(x.Value!)));

    /// <summary>
    /// Sends no-cache so intermediaries revalidate, and adds If-None-Match when a cached revision
    /// exists for the path.
    /// </summary>
    private async Task<T> Read<T>(string path, CancellationToken cancellation, bool noStore = false)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            if (cache.TryGetValue(path, out var prior)) request.Headers.TryAddWithoutValidation("If-None-Match", prior.Fingerprint);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            // Any response carrying a Location header is rejected, whatever its status.
            if (response.Headers.Location is not null) throw new InvalidOperationException("Revision request was redirected");
            if (response.StatusCode == HttpStatusCode.NotModified)
                return Decode<T>(prior.Body ?? throw new InvalidOperationException("HTTP 304 without a prior revision"));
            response.EnsureSuccessStatusCode();
            var fingerprint = response.Headers.ETag?.Tag ?? throw new InvalidDataException("Missing revision fingerprint");
            // Wildcard and weak tags are rejected, so weak tags never enter the cache.
            if (fingerprint.Contains('*') || response.Headers.ETag.IsWeak) throw new InvalidDataException("Unsafe revision fingerprint");
            // The 32 MiB limit (33,554,432 bytes) is checked against Content-Length up front and
            // re-checked per chunk, because the header may be absent.
            if (fingerprint.Length > 256 || response.Content.Headers.ContentLength is > 33_554_432)
                throw new InvalidDataException("Metadata exceeds desktop revision limit");
            await using var input = await response.Content.ReadAsStreamAsync(cancellation);
            using var bytes = new MemoryStream();
            var data = new byte[65536];
            for (int read; (read = await input.ReadAsync(data, cancellation)) > 0;)
            {
                if (bytes.Length + read > 33_554_432) throw new InvalidDataException("Metadata exceeds desktop revision limit");
                bytes.Write(data, 0, read);
            }
            var result = bytes.ToArray();
            // Revisions are kept in memory only.
            if (response.Headers.CacheControl?.NoStore != true && !noStore)
                cache[path] = (fingerprint, result);
            return Decode<T>(result);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Connection failures, DNS failures and truncated responses count as transient. Other HTTP
    /// errors do not.
    /// </summary>
    private static bool IsTransientReadFailure(Exception error) => error is HttpRequestException
        {
            HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError
                or HttpRequestError.ResponseEnded
        }
        or HttpIOException { HttpRequestError: HttpRequestError.ResponseEnded };

    /// <summary>
    /// A body that deserializes to null, such as the literal JSON null, is treated as an error.
    /// </summary>
    private static T Decode<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, Json) ??
        throw new InvalidDataException("Empty metadata response");

    public void Dispose()
    {
        http.Dispose();
        gate.Dispose();
    }
}
