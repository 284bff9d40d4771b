using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrivel.Core;

/// <summary>
/// What the install manifest records per file.
/// </summary>
public record BackupEntry(
    string Path,
    string BeforeHash,
    string InstalledHash,
    string Kind = "immutable",
    bool Active = true);
