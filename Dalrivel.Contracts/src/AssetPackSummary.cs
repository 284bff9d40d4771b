using System.Linq;
namespace Dalrivel.Contracts;
/// <summary>Summary of an optional asset pack release and its downloadable archive.</summary>
public sealed record AssetPackSummary(string ProductId,string ReleaseId,string Version,string Title,string Description,string Instructions,string[] CompatibleBuildIds,ManualArchive Archive){
 /// <summary>Validates a bounded optional asset inventory.</summary>
 public static void Validate(AssetPackSummary[] packs){ReleaseDocuments.Require(packs.Length<=20 && packs.Select(p=>p.ProductId).Distinct(StringComparer.OrdinalIgnoreCase).Count()==packs.Length,"Invalid optional asset inventory");foreach(var p in packs)ReleaseDocuments.Require(ReleaseDocuments.Id(p.ProductId)&&ReleaseDocuments.Id(p.ReleaseId)&&p.Version is {Length:>0 and<=80}&&!string.IsNullOrWhiteSpace(p.Title)&&p.Title.Length<=2000&&p.Description?.Length<=2000&&p.Instructions?.Length<=2000&&p.CompatibleBuildIds is {Length:>0 and<=100}&&p.CompatibleBuildIds.All(ReleaseDocuments.Id)&&p.Archive is {Length:>0 and<=2147483648L,FileName:{Length:>0 and<=180}f}&&ReleaseDocuments.Hash(p.Archive.Sha256)&&f.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)&&!f.Any(c=>char.IsControl(c)||"<>:\"/\\|?*".Contains(c)),"Invalid optional asset summary");}
}
