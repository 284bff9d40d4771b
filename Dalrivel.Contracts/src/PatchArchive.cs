/*
 * Checks a zip patch archive against a release manifest before use. The whole file is hashed
 * first, then the entries are walked once to reject bad paths, duplicates, links, special files
 * and oversized expansion. The manifest is either read from the root entry within exact length
 * bounds or supplied by the caller, and then that root entry is forbidden. Every manifest file is
 * streamed and checked against its declared length and SHA-256.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Dalrivel.Contracts;

public static class PatchArchive
{
    public static async Task<PatchArchiveInspection> Inspect(string path, CancellationToken ct=default,PatchImportManifest? externalManifest=null)
    {
        await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true);
        // Empty files are rejected along with oversized ones, before any hashing.
        if(file.Length<=0||file.Length>2200000000L)throw new InvalidDataException("Patch archive size limit exceeded");
        string archiveSha=Convert.ToHexString(await SHA256.HashDataAsync(file,ct)).ToLowerInvariant();
        // Hashing left the stream at its end, so it must be rewound for the zip reader; leaveOpen
        // lets the outer using own the stream.
        file.Position=0;
        using var zip=new ZipArchive(file,ZipArchiveMode.Read,true);
        int entryCount=zip.Entries.Count;
        if(entryCount<1||entryCount>20001)throw new InvalidDataException("Patch archive entry limit exceeded");
        // The check ignores case and strips a directory's trailing slash, so "a/" and "A" count as
        // duplicates.
        var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byName=new Dictionary<string,ZipArchiveEntry>(StringComparer.Ordinal);
        var directories=new List<string>();
        long expanded=0;
        foreach(var entry in zip.Entries){
            ct.ThrowIfCancellationRequested();
            string raw=entry.FullName;
            bool dir=raw.EndsWith('/');
            string normalized=dir?raw[..^1]:raw;
            PatchImportManifest.ValidatePath(normalized);
            if(!seen.Add(normalized))throw new InvalidDataException("Duplicate archive path");
            // The high 16 bits hold a Unix mode, and the mask keeps its file-type bits; zero means
            // no Unix type was recorded.
            int mode=entry.ExternalAttributes>>16&0xf000;
            // A directory type is accepted only on names ending in a slash.
            if((entry.ExternalAttributes&0x400)!=0||(mode is not (0 or 0x4000 or 0x8000)) || mode==0x4000 && !dir)throw new InvalidDataException("Archive links and special files are forbidden");
            // The sum is checked, so an overflow throws instead of wrapping past the limit.
            expanded=checked(expanded+entry.Length);
            if(expanded>2152726528L)throw new InvalidDataException("Expanded patch size limit exceeded");
            if(dir){if(entry.Length!=0)throw new InvalidDataException("Directory contains bytes");directories.Add(normalized);}
            else byName.Add(raw,entry);
        }
        PatchImportManifest manifest;
        if(externalManifest is null){
            // Removing the manifest entry keeps it out of the payload count compared below.
            if(!byName.Remove("dalrivel-release.json",out var manifestEntry)||manifestEntry.Length>5242880L)throw new InvalidDataException("Missing or oversized root manifest");
            await using var input=manifestEntry.Open();
            using var memory=new MemoryStream();await ReadBounded(input,manifestEntry.Length,memory,ct);manifest=PatchImportManifest.Read(memory.ToArray());
        }else {if(byName.ContainsKey("dalrivel-release.json"))throw new InvalidDataException("Manual archive contains app metadata");externalManifest.Validate();manifest=externalManifest;}
        // Each directory must prefix some manifest file, so stray empty directories fail.
        if(byName.Count!=manifest.Files.Length||directories.Any(d=>!manifest.Files.Any(f=>f.Path.StartsWith(d+"/",StringComparison.Ordinal))))throw new InvalidDataException("Archive inventory differs from manifest");
        foreach(var manifestFile in manifest.Files){
            ct.ThrowIfCancellationRequested();
            // The lookup is ordinal, so the case must match the archive name exactly.
            if(!byName.TryGetValue(manifestFile.Path,out var entry)||entry.Length!=manifestFile.Length)throw new InvalidDataException("Missing payload or length mismatch: "+manifestFile.Path);
            await using var input=entry.Open();using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long read=0;byte[] buffer=new byte[65536];int n;
            // The declared entry size is not trusted; reading stops once more bytes arrive than
            // the manifest allows.
            while((n=await input.ReadAsync(buffer,ct))>0){read+=n;if(read>manifestFile.Length)throw new InvalidDataException("Payload exceeds declared length");hash.AppendData(buffer,0,n);}
            // The hex comparison ignores case, so the manifest may use either.
            if(read!=manifestFile.Length||!Convert.ToHexString(hash.GetHashAndReset()).Equals(manifestFile.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Payload hash mismatch: "+manifestFile.Path);
        }
        return new PatchArchiveInspection(manifest,archiveSha,file.Length);
    }
    /// <summary>
    /// Copies the input into output and throws on more or fewer bytes than length.
    /// </summary>
    private static async Task ReadBounded(Stream input,long length,Stream output,CancellationToken ct){byte[] buffer=new byte[65536];long total=0;int n;while((n=await input.ReadAsync(buffer,ct))>0){total+=n;if(total>length)throw new InvalidDataException("Manifest exceeds declared length");await output.WriteAsync(buffer.AsMemory(0,n),ct);}if(total!=length)throw new InvalidDataException("Truncated manifest");}
}
