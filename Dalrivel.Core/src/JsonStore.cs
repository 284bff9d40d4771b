/*
 * Reads and writes JSON files with one set of options. Write serializes into a ".tmp" sibling,
 * flushes it to disk, then moves it over the target, replacing any file there.
 */
using System.Text.Json;

namespace Dalrivel.Core;

public static class JsonStore {
    public static readonly JsonSerializerOptions Options = new() {
        WriteIndented = true, PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A file holding the JSON literal null becomes an IOException rather than a null result.
    /// </summary>
    public static T Read<T>(string path) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ??
            throw new IOException("Invalid data: " + path);

    public static void Write<T>(string path, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) {
            JsonSerializer.Serialize(stream, value, Options);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
