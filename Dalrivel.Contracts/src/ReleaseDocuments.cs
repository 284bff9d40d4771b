using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dalrivel.Contracts
{
    public static class ReleaseDocuments
    {
        public static void Require([DoesNotReturnIf(false)] bool value, string reason)
        { if (!value) throw new InvalidDataException(reason); }

        public static bool Id(string? value)
            => value is not null && Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9_-]{0,95}$",
                RegexOptions.CultureInvariant);

        public static bool Sequence(long value)
            => value is >= 0 and <= 9007199254740991;

        public static bool Hash(string? value)
            => value is not null && Regex.IsMatch(value, "^[a-f0-9]{64}$", RegexOptions.CultureInvariant);

        public static bool Localized(Dictionary<string, string>? value)
            => value is not null
            && value.Count is > 0 and <= 32
            && value.TryGetValue("en", out var en)
            && !string.IsNullOrWhiteSpace(en)
            && value.All(
                p => p.Key.Length is > 0 and <= 12
                && p.Value is { Length: <= 2000 });

        /// <summary>
        /// The default limit is 5 MiB (5 * 1024 * 1024 = 5,242,880 bytes). An empty input is
        /// rejected before parsing.
        /// </summary>
        public static T Read<T>(ReadOnlySpan<byte> bytes, int limit = 5 * 1024 * 1024)
        {
            Require(bytes.Length > 0 && bytes.Length <= limit,
                "Release document exceeds its limit");
            using var document = JsonDocument.Parse(bytes.ToArray());
            CheckUnique(document.RootElement);
            // The bytes are parsed twice: once as a raw document so duplicate keys can be
            // rejected, then typed with the shared serializer options.
            return JsonSerializer.Deserialize<T>(bytes, PatchImportManifest.Json)
                ?? throw new InvalidDataException("Missing release document");
        }

        private static void CheckUnique(in JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                // Names are compared ignoring case, so "Name" and "name" in one object also count
                // as duplicates, since a case-insensitive deserializer would otherwise let one
                // silently replace the other.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in element.EnumerateObject())
                {
                    Require(names.Add(property.Name), "Duplicate release document property");
                    CheckUnique(property.Value);
                }
            }
            else if (element.ValueKind == JsonValueKind.Array)
                foreach (var item in element.EnumerateArray()) CheckUnique(item);
        }

        public static void Validate(TargetReference? target, bool document = false)
        {
            // Null-conditional access makes a null target fail this check, so the later uses of
            // target are never reached with null.
            Require(target?.Url is { IsAbsoluteUri: true, Scheme: "https", UserInfo.Length: 0, Fragment.Length: 0 }
                && target.Length > 0 && target.Length <= (document ? 5 * 1024 * 1024 : 2147483648)
                && Hash(target.Sha256), "Invalid release target");
            PatchImportManifest.ValidatePath(target.TargetPath);
            Require(target.TargetPath.Length <= 240 && (!document || target.TargetPath.EndsWith(".json", StringComparison.Ordinal)),
                "Invalid document target");
        }

        public static void Match(TargetReference? reference, string path, ReadOnlySpan<byte> bytes)
        {
            Validate(reference, true);
            // The path, length and SHA-256 of the fetched bytes must all equal what the signed
            // reference declares, or the document is refused.
            Require(reference!.TargetPath == path && reference.Length == bytes.Length
                && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(reference.Sha256,
                    StringComparison.OrdinalIgnoreCase),
                "Authenticated target differs from its release binding");
        }

        public static void Validate(CatalogIndex value)
        {
            Require(value.SchemaVersion == 1 && Sequence(value.Generation)
                && value.PublishedAt != default, "Unsupported catalog index");
            Validate(value.Snapshot, true);
        }

        public static void Validate(CatalogGameDefinition? game)
        {
            Require(game is not null && Id(game.GameId) && Localized(game.Title)
                && game.Status is "supported" or "wip" or "archived", "Invalid catalog game");
            Require(game.Candidates is { Length: <= 32 }
                && game.Builds is { Length: <= 100 }
                && game.PatchIds is { Length: <= 20 }, "Invalid game inventory");
            Require(game.PatchIds.All(Id) && game.PatchIds.Distinct(StringComparer.Ordinal).Count() == game.PatchIds.Length,
                "Duplicate patch identity");
            var assetPackIds = game.AssetPackIds ?? [];
            Require(assetPackIds.Length <= 20 && assetPackIds.All(Id)
                && assetPackIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() == assetPackIds.Length
                && !assetPackIds.Intersect(game.PatchIds, StringComparer.Ordinal).Any(),
                "Invalid or overlapping asset pack identities");
            var legacy = game.LegacyGameIds ?? [];
            Require(legacy.Length <= 20 && legacy.All(Id) && !legacy.Contains(game.GameId)
                && legacy.Distinct(StringComparer.Ordinal).Count() == legacy.Length,
                "Invalid legacy game aliases");
            var executables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in game.Candidates)
            {
                Require(candidate is not null, "Null candidate");
                PatchImportManifest.ValidatePath(candidate.Executable);
                // Executables must be unique ignoring case, so two candidates cannot name the same
                // file on a case-insensitive file system.
                Require(candidate.Executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    && executables.Add(candidate.Executable) && candidate.CompanionProcesses is { Length: <= 16 },
                    "Invalid executable candidate");
                foreach (var companion in candidate.CompanionProcesses) PatchImportManifest.ValidatePath(companion);
            }
            var builds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var build in game.Builds)
            {
                Require(build is not null && Id(build.BuildId) && builds.Add(build.BuildId)
                    && executables.Contains(build.Executable) && Localized(build.Edition), "Invalid build identity");
                Require(build.Validation is { Level: "identity-only" or "smoke-tested" or "tested" }
                    && Localized(build.Validation.Notes), "Missing build validation evidence");
                Require(build.Fingerprints is { Length: > 0 and <= 128 }, "Missing build fingerprints");
                var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in build.Fingerprints)
                {
                    Require(file is not null, "Null fingerprint");
                    PatchImportManifest.ValidatePath(file.Path);
                    Require(paths.Add(file.Path) && Hash(file.Sha256), "Invalid build fingerprint");
                }
                // Every build must include its own executable among its fingerprints, so the
                // executable alone is enough to identify the build.
                Require(paths.Contains(build.Executable), "Build must fingerprint its executable");
            }
            // "supported" needs at least one build, while "wip" must have none. An "archived" game
            // may have any number.
            Require(game.Status != "supported" || executables.Count > 0 && builds.Count > 0,
                "Supported game has no known builds");
            Require(game.Status != "wip" || builds.Count == 0,
                "WIP game cannot have installable builds");
        }

        public static void Validate(CatalogSnapshot value)
        {
            Require(value.SchemaVersion == 1 && Sequence(value.Generation)
                && value.PublishedAt != default
                && value.Games is { Length: <= 500 } && value.Offers is { Length: <= 2000 },
                "Unsupported catalog snapshot");
            var gameIds = new HashSet<string>(StringComparer.Ordinal);
            var productOwners = new Dictionary<string, CatalogGameDefinition>(StringComparer.Ordinal);
            foreach (var game in value.Games)
            {
                Validate(game);
                Require(gameIds.Add(game.GameId), "Duplicate game identity");
                // Patch ids and asset pack ids together are owned by exactly one game across the
                // snapshot.
                foreach (var patchId in game.PatchIds.Concat(game.AssetPackIds ?? []))
                    Require(productOwners.TryAdd(patchId, game), "Patch belongs to multiple games");
            }
            var aliases = value.Games.SelectMany(g => g.LegacyGameIds ?? []).ToArray();
            // A legacy alias may be listed only once across all games and must never equal a
            // current game id.
            Require(aliases.Distinct(StringComparer.Ordinal).Count() == aliases.Length
                && !aliases.Any(gameIds.Contains),
                "Legacy game aliases are ambiguous");
            var builds = value.Games.SelectMany(g => g.Builds).Select(b => b.BuildId).ToArray();
            Require(builds.Distinct(StringComparer.Ordinal).Count() == builds.Length,
                "Build identity belongs to multiple games");
            var productIds = new HashSet<string>(StringComparer.Ordinal);
            var releaseIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var offer in value.Offers)
            {
                Require(offer is not null && Id(offer.ProductId) && Id(offer.ReleaseId)
                    && Sequence(offer.ReleaseSequence) && offer.Channel == "stable"
                    && offer.Kind is "app" or "patch"
                    && productIds.Add(offer.ProductId) && releaseIds.Add(offer.ReleaseId),
                    "Invalid or duplicate catalog offer");
                Validate(offer.Descriptor, true);
                // App offers need no owning game, but a patch offer must belong to a game that is
                // currently "supported".
                Require(offer.Kind != "patch" || productOwners.TryGetValue(offer.ProductId, out var game)
                    && game.Status == "supported",
                    "Offer has no supported game");
            }
        }

        public static void Validate(ReleaseDescriptor value)
        {
            Require(value.SchemaVersion == 1 && Id(value.ReleaseId) && Id(value.ProductId)
                && value.Kind is "app" or "patch" && value.Version is { Length: > 0 and <= 80 }
                && value.Revision > 0 && Sequence(value.ReleaseSequence) && value.Channel == "stable"
                && value.Platform is { Os: "windows", Arch: "x64" } && value.MinimumClientProtocol > 0
                && value.RequiredCapabilities is { Length: <= 32 }, "Unsupported release descriptor");
            Require(value.RequiredCapabilities.All(c => c is { Length: > 0 and <= 80 })
                && value.RequiredCapabilities.Distinct().Count() == value.RequiredCapabilities.Length,
                "Invalid capabilities");
            Require(value.Artifacts is { Length: > 0 and <= 2 } && value.Files is { Length: > 0 and <= 10000 },
                "Missing release payload");
            var roles = new HashSet<string>(StringComparer.Ordinal);
            foreach (var artifact in value.Artifacts)
            {
                Require(artifact is not null && artifact.Role is "installer" or "update" or "patch"
                    && roles.Add(artifact.Role), "Invalid artifact role");
                Validate(artifact.Target);
            }
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var file in value.Files)
            {
                Require(file is not null, "Null release file");
                PatchImportManifest.ValidatePath(file.Path);
                Require(paths.Add(file.Path) && Hash(file.Sha256)
                    && file.Length is >= 0 and <= 2147483648
                    && file.Kind is "immutable" or "configuration-template", "Invalid release inventory");
                total += file.Length;
                // The running total is checked after each file, so the payload is rejected as soon
                // as the sum passes 2 GiB.
                Require(total <= 2147483648, "Release payload exceeds limit");
            }
            if (value.Kind == "patch")
            {
                // A patch carries exactly one "patch" artifact and needs settings and diagnostics
                // documents. Its patch manifest is optional.
                Require(roles.SetEquals(new HashSet<string> { "patch" }) && Id(value.GameId)
                    && value.CompatibleBuildIds is { Length: > 0 and <= 100 }
                    && value.CompatibleBuildIds.All(Id)
                    && value.CompatibleBuildIds.Distinct().Count() == value.CompatibleBuildIds.Length
                    && value.SettingsSchema is not null && value.DiagnosticsProfile is not null,
                    "Missing patch bindings");
                Validate(value.SettingsSchema, true);
                Validate(value.DiagnosticsProfile, true);
                if (value.PatchManifest is not null) Validate(value.PatchManifest, true);
                if (value.AssetPack is not null)
                {
                    value.AssetPack.Validate(value.Files);
                    // Archive files and the "moggapack-data-v1" capability must appear together or
                    // not at all.
                    Require(AssetPackInfo.ContainsArchive(value.Files)
                        == Array.Exists(value.RequiredCapabilities, c => c == "moggapack-data-v1"),
                        "Archive data requires its exact signed capability");
                    // An asset pack needs a manifest and "optional-asset-packs-v1", and must not
                    // declare any capability that changes code or memory.
                    Require(value.PatchManifest is not null && Array.Exists(value.RequiredCapabilities,
                        c => c == "optional-asset-packs-v1")
                        && !value.RequiredCapabilities.Any(c => c is
                            "large-address-aware-v1" or "inline-byte-patches-v1"
                            or "conflict-plans-v1" or "original-dll-replacements-v1"),
                        "Asset pack requires a signed data-only manifest and capability");
                }
                else Require(!Array.Exists(value.RequiredCapabilities, c => c == "optional-asset-packs-v1")
                    && !Array.Exists(value.RequiredCapabilities, c => c == "moggapack-data-v1"),
                    "Asset pack metadata missing");
            }
            else Require(roles.SetEquals(new HashSet<string> { "installer", "update" })
                && value.MinimumLauncherProtocol is > 0 && value.GameId is null
                && value.CompatibleBuildIds is null && value.SettingsSchema is null
                && value.DiagnosticsProfile is null && value.PatchManifest is null
                && value.AssetPack is null, "Invalid app bootstrap payload or patch-only fields");
        }
    }
}
