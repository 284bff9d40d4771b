/*
 * Reads and checks a patch release manifest before any payload is extracted. Read caps the input
 * size, rejects repeated JSON property names, deserializes with strict options and then calls
 * Validate. Validate checks the game and its builds first. It then checks the payload inventory,
 * and finally checks cross-references between the files, builds, conflict profiles, settings and
 * any asset-pack section. The static helpers for paths, identifiers, hashes and English text are
 * shared by these checks, and some are internal to the assembly.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Dalrivel.Contracts;
/// <summary>Catalog metadata plus payload inventory for a patch release.</summary>
public sealed record PatchImportManifest(
 int SchemaVersion,
 CatalogGameDefinition Game,
 string PatchId,
 string ReleaseId,
 string Version,
 int Revision,
 long ReleaseSequence,
 string[] CompatibleBuildIds,
 ManifestFile[] Files,
 string SourceCommit,
 string[] Conflicts = null!,
 Dictionary<string,string> Changelog=null!,
 ModSettingsSchema Settings=null!,
 ConflictProfile[] ConflictProfiles=null!,
 OriginalFileReplacement[] OriginalFileReplacements=null!,
 [property:JsonPropertyName("LAA")] bool? LAA=null,
 InlinePatch[] InlinePatches=null!,
 AssetPackInfo AssetPack=null!)
{
 /// <summary>
 /// Web defaults give camelCase names and case-insensitive matching on read. Unknown properties
 /// fail, required constructor parameters and nullable annotations are enforced, and nulls are left
 /// out on write.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true,DefaultIgnoreCondition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,RespectRequiredConstructorParameters=true,RespectNullableAnnotations=true};
 /// <summary>
 /// Walks the whole tree and compares names case-insensitively, so "patchId" and "PatchId" in one
 /// object count as a duplicate.
 /// </summary>
 internal static void RejectDuplicateProperties(JsonElement value)
 { if(value.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var property in value.EnumerateObject()){if(!names.Add(property.Name))throw new InvalidDataException("Duplicate manifest property");RejectDuplicateProperties(property.Value);}}
 else if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())RejectDuplicateProperties(item);}
 /// <summary>Decodes and validates before payload extraction.</summary>
 public static PatchImportManifest Read(ReadOnlySpan<byte> bytes)
 {
  // The limit is 5 × 1024 × 1024 = 5,242,880 bytes, checked before any parsing.
  if(bytes.Length>5*1024*1024)throw new InvalidDataException("Manifest exceeds limit");
  // The duplicate check must run on a separate parse first, because the case-insensitive
  // deserializer would otherwise quietly let one of two clashing keys win.
  using var document=JsonDocument.Parse(bytes.ToArray()); RejectDuplicateProperties(document.RootElement);
  var manifest=JsonSerializer.Deserialize<PatchImportManifest>(bytes,Json)??throw new InvalidDataException("Missing manifest");
  manifest.Validate();return manifest;
 }
 public void Validate()
 {
  // Every failed rule throws InvalidDataException, so the first broken rule stops validation.
  static void Require(bool condition,string message){if(!condition)throw new InvalidDataException(message);}
  Require(SchemaVersion==1&&Game!=null&&Game.Status=="supported","Unsupported manifest/game state");
  ReleaseDocuments.Validate(Game!);
  // A manifest without an AssetPack section must not carry AssetPackIds on its game.
  Require(AssetPack!=null||Game!.AssetPackIds==null,"Mandatory patch manifests must omit optional membership for older readers");
  // 9,007,199,254,740,991 is 2^53 − 1, the largest integer a double holds exactly.
  Require(SafeId(Game!.GameId)&&SafeId(PatchId)&&SafeId(ReleaseId)&&Revision>=1&&ReleaseSequence>=0&&ReleaseSequence<=9_007_199_254_740_991,"Invalid release identity");
  Require(!string.IsNullOrWhiteSpace(Version)&&Version!.Length<=80&&!string.IsNullOrWhiteSpace(SourceCommit)&&SourceCommit!.Length<=100,"Missing release provenance");
  // Asset packs must be listed in AssetPackIds, where null counts as empty. Other patches must be
  // listed in PatchIds.
  Require(Text(Game.Title)&&(AssetPack!=null?(Game.AssetPackIds??[]):Game.PatchIds).Contains(PatchId),"Patch/game mismatch");
  Require(Game.Candidates is {Length:>0 and<=32}&&Game.Builds is {Length:>0 and<=100},"Missing build definitions");
  Require(Game.Candidates.All(c=>c!=null&&c.Executable!=null)&&Game.Builds.All(b=>b!=null),"Null build definition");
  // Executable names are compared in lower case, so "Game.exe" and "game.EXE" clash.
  Require(Game.Candidates.Select(c=>c.Executable.ToLowerInvariant()).Distinct().Count()==Game.Candidates.Length,"Duplicate candidates");
  foreach(var candidate in Game.Candidates){ValidatePath(candidate.Executable);Require(candidate.Executable.EndsWith(".exe",StringComparison.OrdinalIgnoreCase),"Candidate is not an EXE");Require(candidate.CompanionProcesses is not null&&candidate.CompanionProcesses.Length<=16,"Invalid companion processes");foreach(var companion in candidate.CompanionProcesses)ValidatePath(companion);}
  var builds=new HashSet<string>(StringComparer.Ordinal);
  // Each build needs a unique ordinal id, one of three validation levels with English notes, and a
  // matching candidate executable. It also needs 1–128 fingerprints with unique paths, one of
  // which is the executable itself.
  foreach(var build in Game.Builds){Require(SafeId(build.BuildId)&&builds.Add(build.BuildId)&&Text(build.Edition),"Invalid or duplicate build identity");Require(build.Validation is {Level:"identity-only" or "smoke-tested" or "tested"}validation&&Text(validation.Notes),"Missing validation evidence");Require(Game.Candidates.Any(c=>c.Executable.Equals(build.Executable,StringComparison.OrdinalIgnoreCase)),"Build has no candidate");Require(build.Fingerprints is {Length:>0 and<=128},"Missing fingerprints");var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var p in build.Fingerprints){Require(p!=null,"Null fingerprint");ValidatePath(p.Path);Require(paths.Add(p.Path)&&Hash(p.Sha256),"Invalid fingerprint");}Require(paths.Contains(build.Executable),"Missing EXE fingerprint");}
  Require(CompatibleBuildIds is {Length:>0 and<=100}&&CompatibleBuildIds.All(builds.Contains)&&CompatibleBuildIds.Distinct().Count()==CompatibleBuildIds.Length,"Unknown compatible build");
  Require(Files is {Length:>0 and<=10000},"Missing payload inventory");
  var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);ulong total=0;
  // The running total is an unsigned 64-bit sum, so it cannot wrap. Two 1.5 GiB files pass the
  // per-file cap of 2,147,483,648 bytes but fail the total.
  foreach(var file in Files){Require(file!=null,"Null payload file");ValidatePath(file.Path);Require(!file.Path.Equals("dalrivel-release.json",StringComparison.OrdinalIgnoreCase)&&!file.Path.Split('/').Any(p=>p.StartsWith(".dalrivel",StringComparison.OrdinalIgnoreCase)),"Reserved payload path");Require(names.Add(file.Path)&&Hash(file.Sha256)&&file.Length>=0&&file.Length<=2147483648L&&file.Kind is "immutable" or "configuration-template","Invalid payload inventory");total+=(ulong)file.Length;Require(total<=2147483648UL,"Payload size limit exceeded");}
  Require(Conflicts is null or {Length:<=64},"Too many conflicts");foreach(var conflict in Conflicts??[])ValidatePath(conflict);
  OriginalFileReplacement.Validate(OriginalFileReplacements,CompatibleBuildIds,Files,Game.Builds);InlinePatch.Validate(InlinePatches,CompatibleBuildIds,Files,Game.Builds,OriginalFileReplacements,ConflictProfiles,Conflicts);
  // Under LAA, every compatible build's executable must be fingerprinted and must not be shipped
  // as a payload file.
  if(LAA==true)foreach(var build in Game.Builds.Where(b=>CompatibleBuildIds.Contains(b.BuildId))){Require(build.Fingerprints.Any(f=>f.Path.Equals(build.Executable,StringComparison.OrdinalIgnoreCase))&&!Files.Any(f=>f.Path.Equals(build.Executable,StringComparison.OrdinalIgnoreCase)),"LAA requires an original fingerprinted executable outside the payload");}
  ConflictProfile.Validate(ConflictProfiles,CompatibleBuildIds,Files.Select(f=>f.Path),Game.Builds.SelectMany(b=>b.Fingerprints.Select(f=>f.Path)),Conflicts??[]);
  // No conflict-profile action may target a file marked configuration-template.
  Require(ConflictProfiles?.SelectMany(p=>p.Actions).Any(a=>Files.Any(f=>f.Kind=="configuration-template"&&f.Path.Equals(a.Path,StringComparison.OrdinalIgnoreCase)))!=true,"Conflict actions cannot replace mutable configuration");
  if(Settings!=null){Settings.Validate();foreach(var file in Settings.Files)Require(Files.Any(f=>f.Path.Equals(file.Path,StringComparison.OrdinalIgnoreCase)&&f.Kind=="configuration-template"),"Settings schema references an unowned configuration template");}
  // The property pattern also makes Settings required for asset packs, with empty Files and
  // Controls.
  if(AssetPack!=null){AssetPack.Validate(Files);Require(LAA!=true&&(InlinePatches==null||InlinePatches.Length==0)&&(OriginalFileReplacements==null||OriginalFileReplacements.Length==0)&&(ConflictProfiles==null||ConflictProfiles.Length==0)&&(Conflicts==null||Conflicts.Length==0)&&Settings is {Files.Length:0,Controls.Length:0},"Asset packs cannot contain procedural actions or settings");Require(!Files.Any(f=>Game.Builds.SelectMany(b=>b.Fingerprints).Any(p=>p.Path.Equals(f.Path,StringComparison.OrdinalIgnoreCase))),"Asset packs cannot replace build fingerprints");}
 }
 /// <summary>
 /// Paths must be relative and use '/'. This rejects empty, "." and ".." segments, names ending in
 /// a dot or space, and reserved device names even with an extension, so "nul.txt" fails while
 /// "CONSOLE" passes.
 /// </summary>
 public static void ValidatePath(string path){if(string.IsNullOrWhiteSpace(path)||path.Contains('\\')||path.Any(char.IsControl)||path.IndexOfAny(new[]{':','*','?','"','<','>','|'})>=0||path.Split('/').Any(p=>p is ""or"."or".."||p.EndsWith('.')||p.EndsWith(' ')||System.Text.RegularExpressions.Regex.IsMatch(p,@"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)",RegexOptions.IgnoreCase)))throw new InvalidDataException("Unsafe manifest path");}
 /// <summary>
 /// Allows 1–96 characters, starting with a letter or digit.
 /// </summary>
 internal static bool SafeId(string? id)=>id!=null&&System.Text.RegularExpressions.Regex.IsMatch(id,"^[A-Za-z0-9][A-Za-z0-9_-]{0,95}$");
 /// <summary>
 /// Accepts only 64 lowercase hex characters, the length of a SHA-256 digest.
 /// </summary>
 internal static bool Hash(string? hash)=>hash!=null&&System.Text.RegularExpressions.Regex.IsMatch(hash,"^[a-f0-9]{64}$");
 /// <summary>
 /// Needs a non-blank "en" entry. Other languages are optional.
 /// </summary>
 internal static bool Text(Dictionary<string,string>? text)=>text!=null&&text.TryGetValue("en",out var value)&&!string.IsNullOrWhiteSpace(value);
}
