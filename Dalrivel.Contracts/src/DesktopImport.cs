/*
 * Opens a zip import package and validates the whole container before any member is read: size,
 * SHA-256, entry count, entry names and kinds, and per-entry and total size limits. It then reads
 * the JSON envelope and extracts the nested patch payload to a new file.
 * DesktopImportArchive.Inspect drives this in order: Open, then Envelope, then Extract and the
 * optional manifest, and finally PatchArchive.Inspect, whose ids must match the envelope. Every
 * member read goes through Copy, which holds the decompressed bytes to the entry's declared
 * length. The container owns its FileStream and ZipArchive and disposes both.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Dalrivel.Contracts;

public sealed record DesktopImportInspection(DesktopImportEnvelope Envelope, PatchArchiveInspection Payload, string Sha256, long Length);

public static class DesktopImportArchive
{
    /// <summary>
    /// Only tests whether the envelope entry exists, with none of the limits Open enforces.
    /// ZipFile.OpenRead throws if the file is not a readable zip.
    /// </summary>
    public static bool IsImport(string path)
    {
        using ZipArchive z = ZipFile.OpenRead(path);
        return z.GetEntry("dalrivel-import.json") is not null;
    }

    /// <summary>
    /// newPayloadPath must not exist yet, because Extract creates it with CreateNew. Passing false
    /// to Open means exactly one of the three payload names may be present.
    /// </summary>
    public static async Task<DesktopImportInspection> Inspect(string path, string newPayloadPath, CancellationToken cancellation = default)
    {
        using DesktopImportContainer container = await DesktopImportContainer.Open(path, ["patch.zip", "manual.zip", "PatchFiles.zip"], cancellation, false);
        DesktopImportEnvelope envelope = await container.Envelope<DesktopImportEnvelope>(cancellation);
        envelope.Validate();
        // Set only after Extract succeeds. A failed Extract deletes its own partial file. A
        // CreateNew failure on an existing file leaves that file alone, because created stays
        // false.
        bool created = false;
        try
        {
            await container.Extract(envelope.ArchiveEntry, newPayloadPath, cancellation);
            created = true;
            // The manifest entry is optional and capped at 5 MiB.
            PatchImportManifest? manifest = envelope.ManifestEntry is null ? null : PatchImportManifest.Read(await container.ReadEntry(envelope.ManifestEntry, 5242880, cancellation));
            PatchArchiveInspection payload = await PatchArchive.Inspect(newPayloadPath, cancellation, manifest);
            ReleaseDocuments.Require(payload.Manifest.Game.GameId == envelope.GameId && payload.Manifest.PatchId == envelope.PatchId && payload.Manifest.ReleaseId == envelope.ReleaseId, "Import envelope differs from nested manifest");
            // Sha256 and Length describe the outer import file, not the extracted payload.
            return new(envelope, payload, container.Sha256, container.Length);
        }
        catch
        {
            if (created)
            {
                File.Delete(newPayloadPath);
            }

            throw;
        }
    }
}

public sealed class DesktopImportContainer : IDisposable
{
    private readonly FileStream stream;
    private readonly ZipArchive archive;

    public string Sha256 { get; }
    public long Length => stream.Length;

    private DesktopImportContainer(FileStream stream, ZipArchive archive, string digest)
    {
        this.stream = stream;
        this.archive = archive;
        Sha256 = digest;
    }

    public static async Task<DesktopImportContainer> Open(string path, string[] payloads, CancellationToken cancellation, bool requireAllPayloads = true)
    {
        // Opened for async I/O with a 64 KiB buffer. The caller gets ownership only through the
        // returned container.
        FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            65536,
            true);
        ZipArchive? archive = null;
        try
        {
            long length = stream.Length;
            // An empty file is rejected, and the upper bound is 1 GiB.
            ReleaseDocuments.Require(length > 0 && length <= 1073741824, "Import exceeds upload limit");
            // The whole file is hashed first, then rewound so ZipArchive reads its central
            // directory from the start. leaveOpen is true, so the stream is disposed separately.
            string digest = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellation));
            stream.Position = 0;
            archive = new(stream, ZipArchiveMode.Read, true);
            int count = archive.Entries.Count;
            // The minimum of 3 counts the envelope, one payload and at least one more allowed
            // entry.
            ReleaseDocuments.Require(count >= 3 && count <= 10002, "Import inventory exceeds limit");
            long expandedTotal = 0, nonPayloadLength = 0;
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                PatchImportManifest.ValidatePath(entry.FullName);
                // The upper 16 bits of ExternalAttributes carry the Unix mode. The 0xF000 mask
                // keeps the file-type bits, where 0x8000 is a regular file and 0 means no Unix
                // mode was recorded.
                int mode = entry.ExternalAttributes >> 16 & 0xF000;
                // Names are compared case-insensitively, so "Patch.zip" alongside "patch.zip"
                // counts as a duplicate. Zero-length entries are rejected.
                ReleaseDocuments.Require(names.Add(entry.FullName) && entry.FullName.Length <= 240 && entry.Length > 0 && (mode is 0 or 0x8000) && (entry.ExternalAttributes & 0x400) == 0, "Invalid import entry");
                bool payload = payloads.Contains(entry.FullName, StringComparer.Ordinal);
                // dalrivel-release.json is allowed only when some payload name is a files archive
                // according to IsFilesArchive. Repository entries must be .json files under
                // metadata/ or targets/.
                ReleaseDocuments.Require(
                    payload ||
                    entry.FullName == "dalrivel-import.json" ||
                    (payloads.Any(DesktopImportEnvelope.IsFilesArchive) && entry.FullName == "dalrivel-release.json") ||
                    ((entry.FullName.StartsWith("repository/metadata/", StringComparison.Ordinal) ||
                      entry.FullName.StartsWith("repository/targets/", StringComparison.Ordinal)) &&
                     entry.FullName.EndsWith(".json", StringComparison.Ordinal)),
                    "Unexpected import entry");
                // A payload may be up to 1 GiB, and every other entry up to 5 MiB.
                ReleaseDocuments.Require(entry.Length <= (payload ? 1073741824 : 5242880), "Import member exceeds limit");
                expandedTotal += entry.Length;
                // Envelope and metadata files are capped at 64 MiB together.
                if (!payload) nonPayloadLength += entry.Length;
                // These are declared sizes, checked against the real bytes only later in Copy. For
                // example, a 900 MiB payload plus two 3 MiB metadata files totals 906 MiB and
                // passes.
                ReleaseDocuments.Require(expandedTotal <= 1073741824 && nonPayloadLength <= 67108864, "Expanded import exceeds limit");
            }
            ReleaseDocuments.Require(!requireAllPayloads || payloads.All(p => archive.GetEntry(p) is not null), "Missing import payload");
            // With the three names Inspect passes, an archive holding both patch.zip and
            // manual.zip counts 2 and is rejected.
            ReleaseDocuments.Require(requireAllPayloads || payloads.Count(p => archive.GetEntry(p) is not null) == 1, "Import must contain exactly one patch payload");
            return new(stream, archive, digest);
        }
        catch
        {
            // Disposed only on failure; on success both objects pass to the container.
            archive?.Dispose();
            stream.Dispose();
            throw;
        }
    }

    public async Task<T> Envelope<T>(CancellationToken cancellation)
    {
        ZipArchiveEntry entry = archive.GetEntry("dalrivel-import.json") ?? throw new InvalidDataException("Missing import envelope");
        // The 64 KiB limit is checked on the declared length here and applied again by
        // ReleaseDocuments.Read.
        ReleaseDocuments.Require(entry.Length <= 65536, "Import envelope exceeds limit");
        using MemoryStream bytes = new();
        await using Stream input = entry.Open();
        await Copy(input, bytes, entry.Length, cancellation);
        return ReleaseDocuments.Read<T>(bytes.ToArray(), 65536);
    }

    public async Task<byte[]> ReadEntry(string name, long limit, CancellationToken cancellation)
    {
        ZipArchiveEntry entry = archive.GetEntry(name) ?? throw new InvalidDataException("Missing import entry");
        ReleaseDocuments.Require(entry.Length > 0 && entry.Length <= limit, "Import entry exceeds limit");
        using MemoryStream bytes = new();
        await using Stream input = entry.Open();
        await Copy(input, bytes, entry.Length, cancellation);
        return bytes.ToArray();
    }

    public async Task<(long Length, string Sha256)> Extract(string name, string destination, CancellationToken cancellation)
    {
        ZipArchiveEntry entry = archive.GetEntry(name) ?? throw new InvalidDataException("Missing import payload");
        bool created = false;
        try
        {
            // CreateNew throws if the destination already exists, so an existing file is never
            // overwritten.
            await using (FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                created = true;
                await using Stream input = entry.Open();
                await Copy(input, output, entry.Length, cancellation);
                // Flushes to disk before the file is reopened, so the returned hash covers the
                // bytes actually written.
                output.Flush(true);
            }
            await using FileStream result = File.OpenRead(destination);
            return (entry.Length, Convert.ToHexStringLower(await SHA256.HashDataAsync(result, cancellation)));
        }
        catch
        {
            if (created) File.Delete(destination);
            throw;
        }
    }

    /// <summary>
    /// For example, if the entry declares 100 bytes but the stream yields 150, Copy fails as soon
    /// as the running total passes 100. A stream that stops short fails the final equality check.
    /// </summary>
    private static async Task Copy(Stream input, Stream output, long expected, CancellationToken cancellation)
    {
        byte[] buffer = new byte[65536];
        long total = 0;
        int count;
        while ((count = await input.ReadAsync(buffer, cancellation)) != 0)
        {
            total += count;
            ReleaseDocuments.Require(total <= expected, "Import member exceeds declared length");
            await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
        }
        ReleaseDocuments.Require(total == expected, "Truncated import member");
    }

    public void Dispose()
    {
        // The archive is disposed first because it was opened with leaveOpen and does not close
        // the stream itself.
        archive.Dispose();
        stream.Dispose();
    }
}
