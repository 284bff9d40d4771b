/*
 * Fetches public catalog content through a content client, saves each successful result as a JSON
 * file named by a key in a cache folder, and falls back to that file when fetching or validation
 * fails. Catalog browsing follows cursors page by page, with size, generation and repeat checks.
 * Content documents become presentation blocks, and every media asset is checked for an absolute
 * https URL and bounded size and dimensions. A static factory builds the service clients, and one
 * environment variable can redirect their origins.
 */
using System.Net;
using System.Text.Json;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;

public sealed class DesktopContent(PublicContentClient client,string cacheFolder)
{
 /// <summary>
 /// Pages by cursor until NextCursor is null. A page may hold at most 100 items and the whole
 /// catalog at most 10000. Every page must carry the generation of the first, and a cursor seen
 /// before aborts the loop, so a cycling server cannot page forever. Each of these throws, and
 /// Fetch then serves the cached copy if there is one.
 /// </summary>
 public Task<CachedContent<GameSummary[]>> Games(string locale,CancellationToken ct)=>Fetch("games-"+locale,async()=>{var r=new List<GameSummary>();var cursors=new HashSet<string>();string? c=null;long? generation=null;do{var p=await client.Games(locale,null,null,c,ct);if(p.Items is null||p.Items.Length>100||r.Count+p.Items.Length>10000)throw new InvalidDataException("Catalog browse limit exceeded");if(generation is not null&&generation!=p.Generation)throw new InvalidDataException("Catalog generation changed during paging");generation=p.Generation;r.AddRange(p.Items);c=p.NextCursor;if(c!=null&&!cursors.Add(c))throw new InvalidDataException("Repeated content cursor");}while(c!=null);return r.ToArray();},ct);
 public Task<CachedContent<GameDetail>> Game(string id,string locale,CancellationToken ct)=>Fetch("game-"+locale+"-"+id,()=>client.Game(id,locale,ct),ct);
 /// <summary>
 /// Returns null, and caches it, when the service lacks "game-sections-v1" or answers 404. Other
 /// failures reach Fetch's fallback.
 /// </summary>
 public Task<CachedContent<GameEntryOverview>> Overview(string id,string locale,CancellationToken ct)=>Fetch("overview-"+locale+"-"+id,async()=>{if(!(await client.Capabilities(ct)).Features.Contains("game-sections-v1"))return null;try{return await client.GameOverview(id,locale,null,ct);}catch(HttpRequestException e) when(e.StatusCode==HttpStatusCode.NotFound){return null;}},ct,value=>GameOverviewPresentation.Validate(value,id,locale));
 /// <summary>
 /// Without the "optional-asset-packs-v1" feature, an empty array is cached and the endpoint is
 /// never called.
 /// </summary>
 public Task<CachedContent<AssetPackSummary[]>> AssetPacks(string gameId,string locale,CancellationToken ct)=>Fetch("asset-packs-"+locale+"-"+gameId,async()=>(await client.Capabilities(ct)).Features.Contains("optional-asset-packs-v1")?await client.AssetPacks(gameId,locale,ct):[],ct,AssetPackSummary.Validate);
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// The key alone names the cache file, so each key must include locale and id to stay distinct.
 /// </summary>
 private async Task<CachedContent<T>> Fetch<T>(string key,Func<Task<T>> fetch,CancellationToken ct,Action<T>? validate=null)
 {
  var path=Path.Combine(cacheFolder,key+".json");
  // The value is validated before it is written, so a value that fails validation never replaces a
  // good snapshot. Cancellation and ArgumentException propagate. Any other failure, including a
  // failed write, loads the snapshot, revalidates it and returns it with the file's write time and
  // the flag set to true. With no snapshot, the original exception is rethrown.
  try{var value=await fetch();validate?.Invoke(value);Directory.CreateDirectory(cacheFolder);await File.WriteAllTextAsync(path,JsonSerializer.Serialize(value,Json),ct);return new(value,DateTimeOffset.UtcNow);}
  catch(Exception e) when(e is not OperationCanceledException and not ArgumentException){if(!File.Exists(path))throw;var snapshot=JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path,ct),Json)!;validate?.Invoke(snapshot);return new(snapshot,File.GetLastWriteTimeUtc(path),true);}
 }
 /// <summary>
 /// Throws for a schema version other than 1 or for more than 200 blocks. Unknown or missing block
 /// types become "unsupported" blocks rather than errors.
 /// </summary>
 public static PresentationBlock[] Present(ContentDocument document)
 {
  if(document.SchemaVersion!=1||document.Blocks.Length>200)throw new InvalidDataException("Unsupported content schema");
  var result=new List<PresentationBlock>();
  foreach(var block in document.Blocks)
  {
   // Gives the fallback when the key is absent or not a string, so a numeric "type" becomes "" and
   // maps to unsupported.
   string? Optional(string key,string fallback="")=>block.TryGetProperty(key,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString():fallback;
   var type=Optional("type","")!;
   var markdown=Optional("markdown","")!;
   if(markdown.Length>16000)throw new InvalidDataException("Content block too long");
   // "features" prefers structured entries over plain items, and both lists stop at 50. Galleries
   // stop at 30 images. The comparison divider defaults to 0.5 and is clamped, so 1.4 becomes 1.
   result.Add(type switch
   {
    "text" or "spoiler"=>new(type,markdown,Optional("title")),
    "features" when block.TryGetProperty("entries",out var entries)=>new(type,"",null,null,null,entries.EnumerateArray().Take(50).Select(e=>new FeatureEntry(e.GetProperty("icon").GetString()!,e.GetProperty("title").GetString()!,e.GetProperty("description").GetString()!)).ToArray()),
    "features"=>new(type,"",null,null,block.GetProperty("items").EnumerateArray().Take(50).Select(i=>i.GetString()??"").ToArray()),
    "image"=>new(type,"",null,[Asset(block.GetProperty("image"))],Sizing:Optional("sizing","default")!),
    "gallery"=>new(type,"",null,block.GetProperty("images").EnumerateArray().Take(30).Select(Asset).ToArray()),
    "comparison"=>new(type,"",Optional("caption"),[Asset(block.GetProperty("before")),Asset(block.GetProperty("after"))],[Optional("beforeLabel")!,Optional("afterLabel")!],null,block.TryGetProperty("divider",out var d)?Math.Clamp(d.GetDouble(),0,1):.5,Optional("fit","contain")!,Optional("sizing","default")!,CaptionMarkdown:Optional("captionMarkdown")),
    "video"=>Video(block),
    _=>new("unsupported","")
   });
  }
  return result.ToArray();
 }
 /// <summary>
 /// Only an object-valued thumbnail is parsed, and any other JSON kind gives null.
 /// </summary>
 public static ContentAsset? Thumbnail(GameSummary game)=>game.Thumbnail is {} thumb&&thumb.ValueKind==JsonValueKind.Object?Asset(thumb):null;
 /// <summary>
 /// A source without an "asset" yields a poster-only block with no URLs. Otherwise the stream must
 /// be mp4 or webm, and the poster takes over the video's alt and caption text.
 /// </summary>
 private static PresentationBlock Video(JsonElement block)
 {
  // An absent property or a JSON null gives the fallback. Any other non-string kind makes
  // GetString throw.
  string Setting(string name,string fallback)=>block.TryGetProperty(name,out var value)?value.GetString()??fallback:fallback;
  var poster=Asset(block.GetProperty("poster"));
  var source=block.GetProperty("source");
  if(!source.TryGetProperty("asset",out var stream))return new("video","",null,[poster],Array.Empty<string>());
  var video=Asset(stream);
  if(video.MediaType is not ("video/mp4" or "video/webm"))throw new InvalidDataException("Unsupported video type");
  return new("video","",null,[poster with{Alt=video.Alt,Caption=video.Caption,CaptionMarkdown=video.CaptionMarkdown}],[video.Url.AbsoluteUri],Fit:"contain",Sizing:Setting("sizing","default"),Video:video,Playback:Setting("playback","controls"));
 }
 private static ContentAsset Asset(JsonElement asset)
 {
  var uri=new Uri(asset.GetProperty("url").GetString()!,UriKind.Absolute);
  var type=asset.GetProperty("mediaType").GetString()!;
  var length=asset.GetProperty("length").GetInt64();
  var width=asset.GetProperty("width").GetInt32();
  var height=asset.GetProperty("height").GetInt32();
  // Rejects non-https URLs, URLs with user info, lengths outside 1 to 536870912, and width or
  // height outside 1 to 16384.
  if(uri.Scheme!="https"||uri.UserInfo.Length>0||length is<1 or>536870912||width is<1 or>16384||height is<1 or>16384)throw new InvalidDataException("Invalid media metadata");
  return new(uri,type,length,width,height,asset.GetProperty("alt").GetString()??"",
   asset.TryGetProperty("caption",out var caption)?caption.GetString():null,
   asset.TryGetProperty("captionMarkdown",out var markdown)?markdown.GetString():null);
 }
}

public static class DesktopEndpoints
{
 /// <summary>
 /// DALRIVEL_SERVICE_ORIGIN, when set, points the API, static and mirror origins at that one origin
 /// (a stand-in service on this machine); unset, the shipped hosts stand. Read on every call.
 /// </summary>
 private static Uri Origin(string shipped)=>new(Environment.GetEnvironmentVariable("DALRIVEL_SERVICE_ORIGIN") is {Length:>0} origin?origin:shipped);
 public static Uri ManualDownload(string releaseId,string locale)
 {
  // Unlike the clients below, this URL ignores the origin override. Only en and ru are accepted,
  // and the release id is escaped into the path.
  if(!ReleaseDocuments.Id(releaseId)||locale is not("en"or"ru"))throw new ArgumentException("Invalid manual download identity");
  return new("https://portal.example/"+locale+"/downloads/"+Uri.EscapeDataString(releaseId));
 }
 public static ProblemReportClient CreateReports()=>new(Origin("https://api.portal.example"));
 public static PublicContentClient CreateContent()=>new(Origin("https://api.portal.example"));
 /// <summary>
 /// Media uses a primary and a mirror origin. When the override is set, both resolve to the same
 /// origin.
 /// </summary>
 public static PublicMediaClient CreateMedia()=>new(new ContentDistribution<Uri>(Origin("https://static.portal.example"),Origin("https://s3.twcstorage.ru")));
 /// <summary>
 /// The verifier executable and trust policy resolve under packagedRuntime when it is given, and
 /// otherwise under the application base directory. Trust state and release history live under
 /// stateDirectory.
 /// </summary>
 public static ReleaseCatalogClient CreateReleaseCatalog(string stateDirectory,AppLog log,string? packagedRuntime=null)=>new(new DesktopVerifier(new DesktopVerifierConfiguration(
  Path.Combine(packagedRuntime??AppContext.BaseDirectory,"Verifier","DALRIVEL.Verifier.exe"),
  Path.Combine(packagedRuntime??AppContext.BaseDirectory,"Trust","desktop-policy.json"),
  Path.Combine(stateDirectory,"release-trust")),log),Path.Combine(stateDirectory,"release-history"),log);
 public static ArtifactTransfer CreateTransfer(string directory,AppLog log)=>new(directory,
  new ContentDistribution<Uri>(Origin("https://static.portal.example"),Origin("https://s3.twcstorage.ru")),log);
}
