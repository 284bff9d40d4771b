/*
 * Runs the general patch archive inspection, then requires declared settings. Each declared
 * template file must exist, stay within 1 MiB, and hold every bound control's declared default.
 * Any failure throws InvalidDataException, and success returns the general inspection unchanged.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>Rejects patch releases whose INI settings are undescribed or whose templates differ from the declared defaults.</summary>
public static class PatchAuthoringValidator
{
    public static async Task<PatchArchiveInspection> Inspect(
        string path, CancellationToken cancellation = default, PatchImportManifest? externalManifest = null)
    {
        // Opened first with FileShare.Read, so nothing can write the archive while it is inspected
        // and its templates are read.
        using var held = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var inspection = await PatchArchive.Inspect(path, cancellation, externalManifest).ConfigureAwait(false);
        var schema = inspection.Manifest.Settings ?? throw new InvalidDataException("Release must describe its INI settings before signing");
        // leaveOpen lets the held stream's own using statement dispose it.
        using var archive = new ZipArchive(held, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var file in schema.Files)
        {
            var entry = archive.GetEntry(file.Path) ?? throw new InvalidDataException("Missing configuration template");
            // Checks the entry's declared uncompressed length against 1,048,576 bytes before
            // copying anything.
            if (entry.Length > 1024 * 1024)
                throw new InvalidDataException("Configuration template exceeds its limit");
            using var bytes = new MemoryStream();
            await using (var input = entry.Open()) await input.CopyToAsync(bytes, cancellation).ConfigureAwait(false);
            var content = bytes.ToArray();
            IniMerge.ReadValue(content, string.Empty, string.Empty, file.Encoding);
            foreach (var control in schema.Controls.Where(c =>
                c.Binding.File.Equals(file.Path, System.StringComparison.OrdinalIgnoreCase)))
            {
                // Uses string inequality, so the template value must match the default exactly,
                // including case.
                if (IniMerge.ReadValue(content, control.Binding.Section, control.Binding.Key, file.Encoding)
                    != control.Default)
                    throw new InvalidDataException("Configuration template differs from the declared default: "
                        + control.Id);
            }
        }
        return inspection;
    }
}
