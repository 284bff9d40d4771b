using System.Text;

namespace Dalrivel.Core;

/// <summary>
/// Reads and edits INI files in their declared encoding while keeping every byte it does not
/// change: the byte-order mark, line endings, comments and the user's own values.
/// </summary>
public static class IniMerge
{
    static IniMerge() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private sealed record Line(string Text, string Ending, string Section, string? Key, int ValueStart);

    /// <summary>
    /// Parses the whole file and returns the value of the key in the section, or null. A
    /// malformed file or a key that occurs twice in one section fails, because either would
    /// make the value ambiguous.
    /// </summary>
    public static string? ReadValue(byte[] bytes, string section, string key, string? encoding)
        => Parse(Decode(bytes, encoding).Text).FirstOrDefault(l => Same(l.Section, section) && l.Key is not null && Same(l.Key, key)) is { } line
            ? line.Text[line.ValueStart..].Trim() : null;

    /// <summary>
    /// Keeps the user's file and adds the sections and keys of the template that it lacks, as
    /// the template writes them.
    /// </summary>
    public static byte[] AddMissing(byte[] existing, byte[] template, string? encoding)
    {
        var (preamble, text, codec) = Decode(existing, encoding);
        var lines = Parse(text);
        var newline = lines.FirstOrDefault(l => l.Ending.Length > 0)?.Ending ?? "\r\n";
        foreach (var added in Parse(Decode(template, encoding).Text).Where(l => l.Key is not null))
        {
            if (lines.Any(l => l.Key is not null && Same(l.Section, added.Section) && Same(l.Key, added.Key!))) continue;
            var last = lines.FindLastIndex(l => Same(l.Section, added.Section) && (l.Key is not null || IsHeader(l.Text)));
            // A key of a known section goes after its last key; a key before any header goes first.
            if (last + 1 < lines.Count && (last >= 0 || added.Section.Length == 0)) { lines.Insert(last + 1, added with { Ending = newline }); continue; }
            // A section the file lacks goes at the end, after a blank line.
            if (last < 0 && added.Section.Length > 0)
            {
                Append(lines, new("", "", "", null, 0), newline);
                Append(lines, new("[" + added.Section + "]", "", added.Section, null, 0), newline);
            }
            Append(lines, added, newline);
        }
        return Encode(preamble, lines, codec);
    }

    /// <summary>
    /// Writes the given values, keyed by (Section, Key). A key the file lacks is added to its
    /// section, and a missing section at the end; every other byte stays.
    /// </summary>
    public static byte[] SetValues(byte[] bytes, IReadOnlyDictionary<(string Section, string Key), string> values, string? encoding)
    {
        var (preamble, text, codec) = Decode(bytes, encoding);
        var lines = Parse(text);
        var template = new StringBuilder();
        foreach (var ((section, key), value) in values)
        {
            var index = lines.FindIndex(l => l.Key is not null && Same(l.Section, section) && Same(l.Key, key));
            if (index >= 0)
            {
                var line = lines[index];
                // Keep the spacing after '=' as the file writes it.
                var start = line.ValueStart + (line.Text.Length - line.ValueStart - line.Text[line.ValueStart..].TrimStart().Length);
                lines[index] = line with { Text = line.Text[..start] + value };
            }
            else template.Append('[').Append(section).Append("]\n").Append(key).Append('=').Append(value).Append('\n');
        }
        var result = Encode(preamble, lines, codec);
        return template.Length == 0 ? result : AddMissing(result, [.. codec.GetPreamble(), .. codec.GetBytes(template.ToString())], encoding);
    }

    // The file keeps its last line ending, or the lack of one, after the appended line.
    private static void Append(List<Line> lines, Line line, string newline)
    {
        var tail = lines.Count > 0 ? lines[^1].Ending : "";
        if (lines.Count > 0) lines[^1] = lines[^1] with { Ending = newline };
        lines.Add(line with { Ending = tail });
    }

    private static (byte[] Preamble, string Text, Encoding Codec) Decode(byte[] bytes, string? encoding)
    {
        Encoding codec = encoding switch
        {
            null or "utf-8" or "utf-8-bom" => new UTF8Encoding(false, true),
            "utf-16le" => new UnicodeEncoding(false, true, true),
            "windows-1251" => Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
            "windows-1252" => Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback),
            _ => throw new InvalidDataException("Unsupported settings encoding"),
        };
        byte[] bom = encoding == "utf-16le" ? [0xFF, 0xFE] : [0xEF, 0xBB, 0xBF];
        var preamble = codec is UTF8Encoding or UnicodeEncoding && bytes.AsSpan().StartsWith(bom) ? bom : [];
        try { return (preamble, codec.GetString(bytes, preamble.Length, bytes.Length - preamble.Length), codec); }
        catch (DecoderFallbackException) { throw new UserFacingException("ErrorIniAmbiguous"); }
    }

    private static byte[] Encode(byte[] preamble, List<Line> lines, Encoding codec)
        => [.. preamble, .. codec.GetBytes(string.Concat(lines.Select(l => l.Text + l.Ending)))];

    private static List<Line> Parse(string text)
    {
        var lines = new List<Line>();
        var section = "";
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var at = 0; at < text.Length;)
        {
            var end = text.IndexOfAny(['\r', '\n'], at);
            var body = end < 0 ? text[at..] : text[at..end];
            var ending = end < 0 ? "" : text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? "\r\n" : text[end].ToString();
            at = end < 0 ? text.Length : end + ending.Length;
            var trimmed = body.Trim();
            if (trimmed.Length == 0 || trimmed[0] is ';' or '#') { lines.Add(new(body, ending, section, null, 0)); continue; }
            if (IsHeader(body))
            {
                section = trimmed[1..^1].Trim();
                lines.Add(new(body, ending, section, null, 0));
                continue;
            }
            var equals = body.IndexOf('=');
            var key = equals < 0 ? "" : body[..equals].Trim();
            // A line that is neither a comment, a header nor a key, or a key seen before in its
            // section, leaves the file ambiguous.
            if (key.Length == 0 || trimmed[0] == '[' || !keys.Add(section + "\n" + key)) throw new UserFacingException("ErrorIniAmbiguous");
            lines.Add(new(body, ending, section, key, equals + 1));
        }
        return lines;
    }

    private static bool IsHeader(string line) => line.Trim() is ['[', .., ']'];

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
