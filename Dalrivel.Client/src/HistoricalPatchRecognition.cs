/*
 * Builds, for one game and patch, a list of at most 100 authenticated historical patch release
 * descriptors. Load starts from a per-patch JSON cache file on disk. It then pages through the
 * patch history and authenticates each unseen release through Authenticate, which takes a history
 * reference and then asks the catalog. The merged list is written back to the file and kept in the
 * session dictionary for 60 minutes, or until Invalidate clears it. History failures and
 * single-release failures are logged, and Load returns whatever it has gathered.
 */
namespace Dalrivel.Client;
public sealed class HistoricalPatchRecognition
{
  private readonly ReleaseCatalogClient client;
  private readonly IReleaseHistory history;
  private readonly string directory;
  private readonly Dalrivel.Core.AppLog log;
  /// <summary>
  /// Keyed by "gameId:patchId". Entries are only overwritten or cleared by Invalidate, never
  /// pruned.
  /// </summary>
  private readonly System.Collections.Generic.Dictionary<string,(System.DateTimeOffset ExpiresAt,Dalrivel.Contracts.ReleaseDescriptor[] Value)> session=new();
  public HistoricalPatchRecognition(ReleaseCatalogClient catalog,IReleaseHistory history,string directory,Dalrivel.Core.AppLog log){client=catalog;this.history=history;this.directory=directory;this.log=log;}
  public void Invalidate()=>session.Clear();
  /// <summary>
  /// The release id must pass the identity check, and the history's reference must carry the same
  /// id, before the catalog is asked for the descriptor.
  /// </summary>
  public async System.Threading.Tasks.Task<Dalrivel.Contracts.ReleaseDescriptor> Authenticate(string gameId,string patchId,string releaseId,System.Threading.CancellationToken ct=default){
    Dalrivel.Contracts.ReleaseDocuments.Require(Dalrivel.Contracts.ReleaseDocuments.Id(releaseId),"Invalid adoption release identity");
    var reference=await history.ReleaseReference(releaseId,ct);
    Dalrivel.Contracts.ReleaseDocuments.Require(reference.ReleaseId==releaseId,"Adoption reference identity differs");
    return await client.HistoricalPatch(gameId,patchId,reference,ct);
  }
  public async System.Threading.Tasks.Task<Dalrivel.Contracts.ReleaseDescriptor[]> Load(string gameId,string patchId,System.Threading.CancellationToken ct=default){
    // The key includes the game, so the same patch id asked for another game misses earlier
    // session entries; a new catalog generation clears them through Invalidate.
    var key=gameId+':'+patchId;
    // An expired entry is not removed here; it is replaced when the new result is stored.
    if(session.TryGetValue(key,out var remembered)&&remembered.ExpiresAt>System.DateTimeOffset.UtcNow)return remembered.Value;
    // Read returns an empty array for a missing or invalid cache, so a damaged file only costs the
    // cached entries.
    var recognized=new System.Collections.Generic.List<Dalrivel.Contracts.ReleaseDescriptor>(Read(System.IO.Path.Combine(directory,patchId+".json"),gameId,patchId));
    try{
      // Seeded with the cached ids, so releases already in the file are not authenticated again.
      System.Collections.Generic.HashSet<string> seen=new(recognized.Select(r=>r.ReleaseId),System.StringComparer.Ordinal);
      System.Collections.Generic.HashSet<string> cursors=new(System.StringComparer.Ordinal);
      string? cursor=null;
      for(var page=1;;page++){
        ct.ThrowIfCancellationRequested();
        // Each page that continues adds one cursor, so page 101 meets 100 cursors and throws. The
        // outer catch then keeps what was gathered.
        if(page>500||cursors.Count>=100)throw new System.IO.InvalidDataException("Reference pool page limit");
        Dalrivel.Contracts.ReleasePage historyPage=await history.PatchHistory(patchId,"en",cursor,ct);
        // An empty page ends paging even if the service would have offered a cursor.
        if(historyPage.Items.Length==0)break;
        foreach(var summary in historyPage.Items.Where(v=>v.ProductId==patchId)){
          // Duplicates (cached releases included) and anything past 100 entries are skipped, but
          // paging continues until the cursor runs out.
          if(recognized.Count>=100||!seen.Add(summary.ReleaseId))continue;
          try{recognized.Add(await Authenticate(gameId,patchId,summary.ReleaseId,ct));}
          // A cancelled load ends as cancelled; a request that timed out on its own is skipped.
          catch(Exception error)when(!ct.IsCancellationRequested&&error is System.IO.IOException or System.IO.InvalidDataException or System.Text.Json.JsonException or System.Net.Http.HttpRequestException or System.OperationCanceledException){
            log.Write(Dalrivel.Core.LogLevel.Info,$"patch.history_release_skipped reason={error.GetType().Name} recovery=signed-cache-or-newer-page");
          }
        }
        if(historyPage.NextCursor is null)break;
        // A repeated cursor would loop forever, so it throws and paging ends through the outer
        // catch.
        if(!cursors.Add(historyPage.NextCursor))throw new System.IO.InvalidDataException("Reference pool cursor repeated");
        cursor=historyPage.NextCursor;
      }
    }catch(Exception error)when(!ct.IsCancellationRequested&&error is System.IO.IOException or System.IO.InvalidDataException or System.Text.Json.JsonException or System.Net.Http.HttpRequestException or System.OperationCanceledException or System.TimeoutException or System.UnauthorizedAccessException){
      log.Write(Dalrivel.Core.LogLevel.Info,$"patch.history_unavailable reason={error.GetType().Name} recovery=signed-cache-or-current-patch");
    }
    try{
      // The cache is rewritten even after a history failure. A payload over 5 MiB is not written,
      // and the old file stays.
      var cacheBytes=System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(recognized.ToArray(),Dalrivel.Contracts.PatchImportManifest.Json);
      if(cacheBytes.Length<=5242880)
      {
        Directory.CreateDirectory(directory);
        // Staged and moved over the old file, so Read never sees a half-written cache.
        File.WriteAllBytes(System.IO.Path.Combine(directory,patchId+".json.tmp"),cacheBytes);
        File.Move(System.IO.Path.Combine(directory,patchId+".json.tmp"),System.IO.Path.Combine(directory,patchId+".json"),true);
      }
    }
    catch(Exception error)when(error is System.IO.IOException or System.UnauthorizedAccessException)
    {log.Write(Dalrivel.Core.LogLevel.Info,"patch.history_cache_failed error="+error.GetType().Name+" recovery=session-only");}
    // Descending ordinal order, so for example "r10" comes before "r09". Take(100) then enforces
    // the same cap that Read checks.
    recognized.Sort((left,right)=>string.CompareOrdinal(right.ReleaseId,left.ReleaseId));
    var value=recognized.Take(100).ToArray();
    session[key]=(System.DateTimeOffset.UtcNow.AddMinutes(60),value);
    return value;
  }
  /// <summary>
  /// Any I/O, format or limit failure, or an entry that is not a patch of this game and patch,
  /// discards the whole file and returns an empty array.
  /// </summary>
  static Dalrivel.Contracts.ReleaseDescriptor[] Read(string path,string gameId,string patchId){try{
    if(!System.IO.File.Exists(path))return[];
    Dalrivel.Contracts.ReleaseDocuments.Require(new System.IO.FileInfo(path).Length<=5242880,"Recognition cache exceeds its limit");
    var value=Dalrivel.Contracts.ReleaseDocuments.Read<Dalrivel.Contracts.ReleaseDescriptor[]>(System.IO.File.ReadAllBytes(path),5242880);
    Dalrivel.Contracts.ReleaseDocuments.Require(value.Length<=100,"Recognition history exceeds its limit");
    foreach(var entry in value){Dalrivel.Contracts.ReleaseDocuments.Validate(entry);Dalrivel.Contracts.ReleaseDocuments.Require(entry.Kind=="patch"&&entry.GameId==gameId&&entry.ProductId==patchId,"Recognition cache identity differs");}
    return value;
  }catch(Exception error)when(error is System.IO.IOException or System.IO.InvalidDataException or System.Text.Json.JsonException or System.UnauthorizedAccessException){return [];}}
}
