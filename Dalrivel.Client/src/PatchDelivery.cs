/*
 * Downloads patch releases into the package library, installs them into a game folder, and then
 * tidies cached downloads. Download and Install each select the release through the catalog, get
 * an availability grant, fetch the patch artifact and open it as a verified archive. Install
 * repeats the selection and availability checks around the conflict preview and the user's review.
 * It then runs FixManager on a worker thread. PatchDownloadCache drops cached archives and
 * superseded packages after an install, and removes single entries while keeping archives other
 * entries share.
 */
using Dalrivel.Contracts;
namespace Dalrivel.Client;
public sealed class PatchDelivery
{
  private readonly ReleaseCatalogClient catalog;
  private readonly ArtifactTransfer transfer;
  private readonly Dalrivel.Core.PackageLibrary library;
  private readonly Dalrivel.Core.AppLog log;
  private readonly IReleaseAvailability availability;
  private readonly HistoricalPatchRecognition? recognition;
  private readonly Dalrivel.Core.ManagedInstallIndex? installIndex;
  public PatchDelivery(ReleaseCatalogClient catalog,ArtifactTransfer transfer,Dalrivel.Core.PackageLibrary library,Dalrivel.Core.AppLog log,IReleaseAvailability availability,HistoricalPatchRecognition? recognition=null,Dalrivel.Core.ManagedInstallIndex? installIndex=null){
    this.catalog=catalog;this.transfer=transfer;this.library=library;this.log=log;this.availability=availability;this.recognition=recognition;this.installIndex=installIndex;
  }
  /// <summary>
  /// Stores one package per provider for the locale. It returns every library entry whose key
  /// matches, including ones stored earlier under the same key.
  /// </summary>
  public async Task<IReadOnlyList<Dalrivel.Core.StoredPackage>> Download(string gameId,string patchId,string releaseId,string locale,IProgress<Dalrivel.Core.TransferProgress>? progress=null,CancellationToken cancellation=default){
    var selected=await catalog.SelectPatch(gameId,patchId,releaseId,cancellation);
    var grant=await ReleaseAvailability.RequireAvailable(availability,selected.Descriptor,"patch",cancellation);
    // Single throws unless the descriptor lists exactly one artifact with the "patch" role.
    var artifact=await transfer.Download(selected.Descriptor.Artifacts.Single(a=>a.Role=="patch").Target,cancellation,progress,grant);
    using var archive=await VerifiedPatchArchive.Open(artifact.Path,selected,cancellation);
    var providers=archive.Providers(locale);
    // Each stored package records the artifact's hash and length. PatchDownloadCache uses them
    // later to find and delete the cached archive.
    foreach(var provider in providers)await library.StoreAsync(provider,cancellation,progress,new Dalrivel.Core.CachedArtifact(artifact.Sha256,artifact.Length));
    var keys=providers.Select(p=>Dalrivel.Core.PackageLibrary.Key(p.Catalog)).ToHashSet(System.StringComparer.Ordinal);
    return library.List().Where(p=>keys.Contains(p.Key)).ToArray();
  }
  public async Task Install(Dalrivel.Core.StoredPackage package,string folder,CancellationToken cancellation=default,string? adoptReleaseId=null,Func<Dalrivel.Core.ConflictPlan,Task<bool>>? reviewConflicts=null){
    var cached=package.Catalog;
    // Only packages stored with both a release id and a patch id can be installed.
    Dalrivel.Contracts.ReleaseDocuments.Require(cached.ReleaseId is not null&&cached.PatchId is not null,"Cached package has no authenticated release identity");
    var selected=await catalog.SelectPatch(cached.Id,cached.PatchId!,cached.ReleaseId!,cancellation);
    var grant=await ReleaseAvailability.RequireAvailable(availability,selected.Descriptor,"patch",cancellation);
    var artifact=await transfer.Download(selected.Descriptor.Artifacts.Single(a=>a.Role=="patch").Target,cancellation,null,grant);
    // The release is selected again after the transfer. The archive is verified against this newer
    // selection, and the later steps use it.
    selected=await catalog.SelectPatch(cached.Id,cached.PatchId!,cached.ReleaseId!,cancellation);
    using var archive=await VerifiedPatchArchive.Open(artifact.Path,selected,cancellation);
    // The provider is matched by candidate under the "en" locale. No match throws
    // InvalidDataException, and more than one throws from SingleOrDefault.
    var provider=archive.Providers("en").SingleOrDefault(p=>p.Catalog.Candidate==cached.Candidate)??throw new InvalidDataException("No compatible executable in this release");
    var baseProvider=new AuthorizedCachedPackage(provider.Catalog,library.Open(cached));
    Dalrivel.Contracts.ReleaseDescriptor? manualBaseline=null;
    // Adoption installs over an existing folder against a historical release, which must be
    // authenticated freshly rather than taken from the cache.
    if(adoptReleaseId is not null)
    {
      Dalrivel.Contracts.ReleaseDocuments.Require(recognition is not null,"Adoption requires fresh historical authentication");
      manualBaseline=await recognition!.Authenticate(cached.Id,cached.PatchId!,adoptReleaseId,cancellation);
    }
    // Availability is checked again just before the folder is touched.
    await ReleaseAvailability.RequireAvailable(availability,selected.Descriptor,"patch",cancellation);
    cancellation.ThrowIfCancellationRequested();
    var conflictManager=new Dalrivel.Core.FixManager(baseProvider,log,null,installIndex,null);
    // The preview uses a separate FixManager with no dependent patch ids. A null plan means there
    // is nothing to review.
    var conflictPlan=await Task.Run(()=>conflictManager.PreviewConflicts(folder,manualBaseline),cancellation);
    // A conflict needs a review callback that returns true. With no callback, or a false answer,
    // the install stops with "ConflictReviewRequired".
    if(conflictPlan is not null&&(reviewConflicts is null||!await reviewConflicts(conflictPlan)))throw new Dalrivel.Core.UserFacingException("ConflictReviewRequired");
    if(conflictPlan is not null)
    {
      // The review may take a long time, so selection and availability are checked again. Only
      // their exceptions matter.
      await catalog.SelectPatch(cached.Id,cached.PatchId!,cached.ReleaseId!,cancellation);
      await ReleaseAvailability.RequireAvailable(availability,selected.Descriptor,"patch",cancellation);
    }
    var firstInstall=await Task.Run(()=>{
      Dalrivel.Core.PackageLibrary.Verify(baseProvider);
      // Asset-pack packages get the game's patch ids, and other packages get null.
      var dependentPatchIds=baseProvider.Catalog.AssetPack is null?null:selected.Game.PatchIds;
      var manager=new Dalrivel.Core.FixManager(baseProvider,log,null,installIndex,dependentPatchIds);
      var current=manager.GetReceipt(folder);
      // Adoption is allowed only on a folder that has no receipt yet.
      if(manualBaseline is not null&&current is not null)throw new Dalrivel.Core.UserFacingException("ErrorWrongReceipt");
      if(current is null)manager.Install(folder,manualBaseline,conflictPlan);
      else {
        // An existing receipt must be in the "Installed" state. When the catalog already matches
        // it, nothing is changed.
        if(current.State!="Installed")throw new Dalrivel.Core.UserFacingException("StateUnknown");
        if(!baseProvider.Catalog.Matches(current))manager.Update(folder,conflictPlan);
      }
      return current is null;
    },cancellation);
    // Statistics are recorded only for a first install of a non-asset-pack package, and only when
    // the availability service also implements IInstallStatistics.
    if(firstInstall&&baseProvider.Catalog.AssetPack is null) await InstallStatistics.TryRecord(availability as IInstallStatistics,selected.Descriptor.ReleaseId,Guid.NewGuid(),log);
  }
  /// <summary>
  /// Joins the catalog from the verified archive with file streams read from the cached library
  /// package.
  /// </summary>
  private sealed record AuthorizedCachedPackage(Dalrivel.Core.Catalog Catalog,Dalrivel.Core.IPackageProvider Bytes):Dalrivel.Core.IPackageProvider
  {public Stream Open(string path)=>Bytes.Open(path);}
}
public static class PatchDownloadCache{
  /// <summary>
  /// Entries for the installed release and package version keep their package but lose their cached
  /// archive. Other entries for the same game and patch go through Remove. I/O, access and
  /// cancellation failures are logged as warnings and not rethrown.
  /// </summary>
  public static async Task InstallationCompleted(Dalrivel.Core.PackageLibrary library,Dalrivel.Core.Catalog installed,Dalrivel.Core.AppLog log,CancellationToken ct=default){
    var operation=System.Guid.NewGuid().ToString("N");
    try
    {
      var entries=library.List();
      var current=entries.Where(p=>p.Catalog.Id==installed.Id&&p.Catalog.PatchId==installed.PatchId&&p.Catalog.ReleaseId==installed.ReleaseId&&p.Catalog.PackageVersion==installed.PackageVersion).ToArray();
      // Distinct ensures an archive shared by several packages is removed only once.
      foreach(var artifact in current.Select(p=>p.Archive).OfType<Dalrivel.Core.CachedArtifact>().Distinct())
        await ArtifactTransfer.RemoveCached(System.IO.Path.Combine(library.Root,".archives"),artifact,ct);
      foreach(var obsolete in entries.Where(p=>p.Catalog.Id==installed.Id&&p.Catalog.PatchId==installed.PatchId&&!current.Contains(p)))
        await Remove(library,obsolete,log,ct);
      log.Write(Dalrivel.Core.LogLevel.Info,"package.install_cleanup_complete operationId="+operation+" gameId="+installed.Id);
    }
    catch(Exception error)when(error is IOException or UnauthorizedAccessException or OperationCanceledException)
    {log.Write(Dalrivel.Core.LogLevel.Warning,$"package.install_cleanup_retained operationId={operation} error={error.GetType().Name} recovery=retry-cache-cleanup");}
  }
  /// <summary>
  /// Looks the entry up again by key and throws IOException if it is gone. Cancellation is checked
  /// after the archive step but before the package is removed. Every failure is logged and
  /// rethrown.
  /// </summary>
  public static async Task Remove(Dalrivel.Core.PackageLibrary library,Dalrivel.Core.StoredPackage entry,Dalrivel.Core.AppLog log,CancellationToken ct=default){
    var operation=Guid.NewGuid().ToString("N");
    try{
      var entries=library.List();
      var current=entries.SingleOrDefault(p=>p.Key==entry.Key)??throw new System.IO.IOException("Download was removed already");
      library.ValidateRemoval(current);
      // The archive is kept when another entry has the same hash, for example two locale packages
      // stored from one download.
      if(current.Archive is not null&&!entries.Any(p=>p.Key!=current.Key&&p.Archive?.Sha256==current.Archive.Sha256))
        await ArtifactTransfer.RemoveCached(Path.Combine(library.Root,".archives"),current.Archive,ct);
      ct.ThrowIfCancellationRequested();
      library.Remove(current);
      log.Write(Dalrivel.Core.LogLevel.Info,"package.removed operationId="+operation+" gameId="+current.Catalog.Id);
    }
    catch(Exception error){
      log.Write(Dalrivel.Core.LogLevel.Warning,$"package.remove_failed operationId={operation} error={error.GetType().Name} recovery=inspect-retained-download");
      throw;
    }
  }
}
