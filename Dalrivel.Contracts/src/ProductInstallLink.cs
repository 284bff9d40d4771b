using System.Security.Cryptography;
using System.Text.Json;

namespace Dalrivel.Contracts;

public sealed record ProductInstallLink(string ProductId, string ReleaseId, InstallProductKind Kind = InstallProductKind.Patch)
{
	public Uri ToUri()
	{
		ReleaseDocuments.Require(ReleaseDocuments.Id(ProductId) && ReleaseDocuments.Id(ReleaseId)
			&& Enum.IsDefined(Kind), "Invalid install link identity");
		// The query key carries the kind, so a link holds no separate kind field.
		var key = Kind == InstallProductKind.AssetPack ? "assetPackId" : "patchId";
		return new Uri($"dalrivel://install?{key}={Uri.EscapeDataString(ProductId)}&releaseId={Uri.EscapeDataString(ReleaseId)}");
	}
	public static ProductInstallLink Parse(string input)
	{
		ReleaseDocuments.Require(input.Length <= 400 && !input.Contains('\\')
			&& input.StartsWith("dalrivel://", StringComparison.OrdinalIgnoreCase)
			&& Uri.TryCreate(input, UriKind.Absolute, out _), "Invalid DALRIVEL link");
		var uri = new Uri(input);
		// Only the install host is accepted, with no port, user info, fragment or path.
		ReleaseDocuments.Require(uri.Scheme == "dalrivel" && uri.Host == "install" && uri.IsDefaultPort
			&& uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
			&& uri.AbsolutePath is "" or "/", "Unsupported DALRIVEL link action");
		var fields = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var part in uri.Query.TrimStart('?').Split('&'))
		{
			// Splitting happens before unescaping, so a raw '=' inside a value fails, while an
			// escaped %3D is kept.
			var pair = part.Split('=');
			ReleaseDocuments.Require(pair.Length == 2 && fields.TryAdd(Uri.UnescapeDataString(pair[0]),
				Uri.UnescapeDataString(pair[1])), "Duplicate or invalid DALRIVEL link field");
		}
		// Exactly two fields are allowed: releaseId plus one of patchId or assetPackId. For
		// example, "patchId=a&releaseId=b" passes, and adding assetPackId fails.
		ReleaseDocuments.Require(fields.Count == 2 && fields.ContainsKey("releaseId")
			&& fields.ContainsKey("patchId") ^ fields.ContainsKey("assetPackId"), "Unsupported DALRIVEL link fields");
		var kind = fields.ContainsKey("assetPackId") ? InstallProductKind.AssetPack : InstallProductKind.Patch;
		var parsed = new ProductInstallLink(fields[kind == InstallProductKind.AssetPack ? "assetPackId" : "patchId"], fields["releaseId"], kind);
		// This runs the identifier checks on the unescaped values, which Parse does not check by
		// itself.
		_ = parsed.ToUri(); // canonical round trip
		return parsed;
	}
}

public sealed record CatalogIndex(int SchemaVersion, long Generation, DateTimeOffset PublishedAt, TargetReference Snapshot)
{
}
