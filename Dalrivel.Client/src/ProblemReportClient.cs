/*
 * Submits a problem report as one JSON POST to a fixed HTTPS origin. It enforces size limits on
 * the request body and on the response, and accepts only a validated receipt.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Client;
public sealed class ProblemReportClient : IDisposable
{
    private readonly System.Net.Http.HttpClient http;

    public ProblemReportClient(Uri origin, HttpMessageHandler? handler = null)
    {
        // The origin must be a bare HTTPS root, with no credentials, path, query or fragment,
        // because request paths are resolved relative to it.
        if (origin.Scheme != "https" || origin.UserInfo.Length > 0 || origin.AbsolutePath != "/" ||
            origin.Query.Length > 0 || origin.Fragment.Length > 0)
            throw new ArgumentException("A provisioned HTTPS API origin is required");
        // The default handler does not follow redirects or keep cookies, and it limits connection
        // setup to 10 seconds within the 30-second overall timeout.
        http = new System.Net.Http.HttpClient(handler ?? new System.Net.Http.SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(10)
        })
        {
            BaseAddress = origin, Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public async Task<ProblemReportReceipt> Send(ProblemReportDraft draft, Guid operation, CancellationToken ct = default)
    {
        draft.Validate();
        // The caller's Guid is sent as the Idempotency-Key header, so resending with the same Guid
        // marks the request as the same submission.
        if (operation == Guid.Empty) throw new ArgumentException("A retry identity is required");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(draft, PatchImportManifest.Json);
        // The 2 MiB cap is checked on the serialized UTF-8 body, not on the draft's fields.
        if (bytes.Length > ProblemReportDraft.MaxBodyBytes) throw new InvalidDataException("Report body exceeds 2 MiB");
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
            "api/v1/problem-reports") { Content = new ByteArrayContent(bytes) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Add("Idempotency-Key", operation.ToString("D"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Only 201 Created counts as success. Any other status becomes a PublicApiException
        // carrying that status.
        if (response.StatusCode != HttpStatusCode.Created)
            throw new PublicApiException(response.StatusCode, "report_not_submitted");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var body = new MemoryStream();
        var buffer = new byte[1024];
        for (int n; (n = await stream.ReadAsync(buffer, ct)) > 0;)
        {
            // The receipt is capped at 4096 bytes. The cap is checked before each 1 KiB chunk is
            // appended, so an oversized body stops early.
            if (body.Length + n > 4096) throw new InvalidDataException("Report receipt exceeds limit");
            body.Write(buffer, 0, n);
        }
        var receipt = JsonSerializer.Deserialize<ProblemReportReceipt>(
            body.ToArray(), PatchImportManifest.Json) ?? throw new InvalidDataException("Missing report receipt");
        // The receipt is returned only if its ReportId passes ReleaseDocuments.Id and its State is
        // "submitted".
        ReleaseDocuments.Require(ReleaseDocuments.Id(receipt.ReportId) && receipt.State == "submitted",
            "Invalid report receipt");
        return receipt;
    }

    public void Dispose() => http.Dispose();
}
