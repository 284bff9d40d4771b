/*
 * Verifies a downloaded app update zip against its signed release descriptor and serves its
 * declared files as a runtime package. Open checks the file's length and SHA-256, then walks every
 * entry to match the descriptor's file inventory.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;

public sealed class VerifiedRuntimeArchive :IRuntimePackage, IDisposable{readonly FileStream stream;readonly ZipArchive archive;public ReleaseDescriptor Release {get;}
 VerifiedRuntimeArchive(FileStream stream,ZipArchive archive,ReleaseDescriptor release){this.stream=stream;this.archive=archive;Release=release;}
 public static async Task<VerifiedRuntimeArchive> Open(string path,SelectedAppRelease selected,CancellationToken cancellation=default){RuntimeSlots.ValidateRelease(selected.Descriptor);SafePath.NoLinks(path);var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);ZipArchive? archive=null;try{
  // Length is checked first, so a wrong-size file is never hashed; the digest must equal the
  // target's lowercase hex string.
  var target=selected.Descriptor.Artifacts.Single(a=>a.Role=="update").Target;ReleaseDocuments.Require(stream.Length==target.Length&&Convert.ToHexStringLower(await SHA256.HashDataAsync(stream,cancellation))==target.Sha256,"App archive differs from authenticated target");
  // Hashing leaves the stream at its end, so it is rewound before the zip reader scans it.
  stream.Position=0;archive=new ZipArchive(stream,ZipArchiveMode.Read,true);ReleaseDocuments.Require(archive.Entries.Count is>0 and<=20000,"App archive entry limit exceeded");
  var required=selected.Descriptor.Files.ToDictionary(f=>f.Path,StringComparer.Ordinal);var observed=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long expanded=0;
  // Names are tracked case-insensitively, so names differing only in case are duplicates. The high
  // attribute bits give the Unix type: none, directory or regular only. 0x400 is the Windows
  // reparse-point flag. Sizes are summed with overflow checking against 2 GiB.
  foreach(var entry in archive.Entries){cancellation.ThrowIfCancellationRequested();var directory=entry.FullName.EndsWith('/');var name=directory?entry.FullName[..^1]:entry.FullName;PatchImportManifest.ValidatePath(name);var type=entry.ExternalAttributes>>16&0xF000;ReleaseDocuments.Require(observed.Add(name)&&(entry.ExternalAttributes&0x400)==0&&(type is 0 or 0x4000 or 0x8000)&&(type!=0x4000||directory),"Duplicate, linked or special app archive member");checked{expanded+=entry.Length;}ReleaseDocuments.Require(expanded<=2_147_483_648,"Expanded app payload exceeds limit");
   // A directory entry must be empty and be the parent of some declared file.
   if(directory){ReleaseDocuments.Require(entry.Length==0&&selected.Descriptor.Files.Any(f=>f.Path.StartsWith(name+"/",StringComparison.Ordinal)),"Unowned app archive directory");continue;}
   // Removing each file from the map checks it against the inventory and its length; the empty-map
   // check after the loop proves no declared file was absent.
   ReleaseDocuments.Require(required.Remove(name,out var owned)&&owned.Length==entry.Length,"App archive inventory mismatch");}
  ReleaseDocuments.Require(required.Count==0,"App archive is incomplete");return new(stream,archive,selected.Descriptor);}catch{archive?.Dispose();stream.Dispose();throw;}}
 public Stream Open(string path){ReleaseDocuments.Require(Release.Files.Any(f=>f.Path==path),"Undeclared runtime file");return archive.GetEntry(path)?.Open()??throw new InvalidDataException("Missing runtime file");}public void Dispose(){archive.Dispose();stream.Dispose();}}
