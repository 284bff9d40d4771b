/*
 * Raises the large-address-aware bit in place in the COFF characteristics of an x86 PE32 image,
 * and checks that a managed file is exactly a backed-up original with only that bit raised. Set
 * and MatchesManaged both find the byte through CharacteristicsOffset, which checks the headers
 * and rejects images that already carry the flag. MatchesManaged checks the receipt first, then
 * rebuilds both hashes from the backup.
 */
namespace Dalrivel.Core;

using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

/// <summary>Atomically raises only IMAGE_FILE_LARGE_ADDRESS_AWARE on the exact managed editor file.</summary>
internal static class LargeAddressAware
{
    /// <summary>
    /// Standard PE values: the i386 machine type, the PE32 optional-header magic, and the
    /// large-address-aware characteristics bit.
    /// </summary>
    const ushort MachineI386 = 0x014C, Pe32 = 0x10B, Flag = 0x20;

    public static void Set(string path)
    {
        // An exclusive file share keeps other processes out between the read and the write.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var offset = CharacteristicsOffset(stream);
        stream.Position = offset;
        // Only the low byte of the little-endian 16-bit characteristics field is read and
        // rewritten; 0x20 lies in that byte, so the high byte is untouched, e.g. 0x0102 becomes
        // 0x0122.
        var currentValue = stream.ReadByte();
        if (currentValue < 0) throw new EndOfStreamException();
        Span<byte> value = stackalloc byte[1];
        value[0] = (byte)(currentValue | Flag);
        stream.Position = offset;
        stream.Write(value);
        // Passing true also flushes the OS buffers to disk before the stream closes.
        stream.Flush(true);
    }

    /// <summary>Returns the file offset of the COFF characteristics value after validating bounded PE32 headers.</summary>
    static long CharacteristicsOffset(Stream file)
    {
        if (file.Length < 0x40 || file.Length > 2147483648) throw new InvalidDataException("LAA requires a bounded PE32 executable");
        Span<byte> dos = stackalloc byte[0x40];
        file.ReadExactly(dos);
        if (dos[0] != (byte)'M' || dos[1] != (byte)'Z') throw new InvalidDataException("LAA target has no DOS header");
        // The DOS header stores the NT header offset at 0x3C.
        var pe = BinaryPrimitives.ReadInt32LittleEndian(dos[0x3C..]);
        // Requiring pe to be at most Length - 26 keeps the 26-byte read of signature, COFF header
        // and optional-header magic inside the file.
        if (pe < 0x40 || pe > 0x100000 || pe > file.Length - 26) throw new InvalidDataException("LAA target has an invalid PE offset");
        file.Position = pe;
        Span<byte> nt = stackalloc byte[0x1A];
        file.ReadExactly(nt);
        // Bytes 0-3 are the signature, 4 the machine, 20 the optional-header size (at least 2 so
        // the magic exists), 24 the magic.
        if (!nt[..4].SequenceEqual("PE\0\0"u8) || BinaryPrimitives.ReadUInt16LittleEndian(nt[4..]) != MachineI386 || BinaryPrimitives.ReadUInt16LittleEndian(nt[20..]) < 2 || BinaryPrimitives.ReadUInt16LittleEndian(nt[24..]) != Pe32) throw new InvalidDataException("LAA requires an x86 PE32 executable");
        if ((BinaryPrimitives.ReadUInt16LittleEndian(nt[22..]) & Flag) != 0) throw new InvalidDataException("LAA target already has the flag");
        return pe + 22;
    }

    /// <summary>Checks the exact DALRIVEL active file, original evidence, and installed byte hashes without trusting a filename.</summary>
    public static bool MatchesManaged(string folder, Catalog catalog, Edition edition, string path, string originalHash, string currentHash, Receipt? receipt)
    {
        // Any mismatch in receipt state, schema, LAA catalog, game id, candidate path or build id
        // rejects without touching the disk.
        if (receipt is not { State: "Installed", SchemaVersion: 2, InstalledCatalog: { LAA: true } installed } || receipt.GameId != catalog.Id || !installed.Matches(receipt) || !path.Equals(catalog.Candidate, StringComparison.OrdinalIgnoreCase) || edition.BuildId is null) return false;
        var entry = receipt.Files.SingleOrDefault(f => f.Active && f.Kind == "large-address-aware" && f.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (entry is null || !Equal(entry.BeforeHash, originalHash) || !Equal(entry.InstalledHash, currentHash)) return false;
        // Hash the backed-up original and its flagged form in one pass over the open file.
        var backup = SafePath.Under(folder, ".dalrivel-backup/originals/" + path);
        if (!File.Exists(backup)) return false;
        try
        {
            using var before = new FileStream(backup, FileMode.Open, FileAccess.Read, FileShare.Read);
            // An already-flagged backup throws InvalidDataException here, so the catch below
            // returns false; the header read also moves the position, hence the rewind.
            var offset = CharacteristicsOffset(before);
            before.Position = 0;
            using var original = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var active = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65536];
            long position = 0;
            int count;
            while ((count = before.Read(buffer)) > 0)
            {
                original.AppendData(buffer, 0, count);
                // The flagged characteristics byte may fall in any 64 KiB chunk.
                if (offset >= position && offset < position + count) buffer[offset - position] |= (byte)Flag;
                active.AppendData(buffer, 0, count);
                position += count;
            }
            return Equal(Convert.ToHexString(original.GetHashAndReset()), originalHash) && Equal(Convert.ToHexString(active.GetHashAndReset()), currentHash);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return false; }
    }

    /// <summary>
    /// Hex digests may differ in case; two nulls compare equal.
    /// </summary>
    static bool Equal(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
