// STAND-IN for the release verifier program that ships with the desktop app, which can't be had
// here. It does the same job plainly: it reads the trust policy, fetches the release repository's
// targets metadata and the requested target over HTTPS, checks the target's length and SHA-256
// against that metadata, keeps the metadata it used in the trust state folder and writes the
// verified bytes to standard output. There are no signatures: the metadata is trusted as served.
//
// Usage: DALRIVEL.Verifier --policy <file> --state <folder> --target <path>
// Exit codes: 0 verified bytes on stdout; 3 the repository lists no such target; 1 failure (stderr).
// DALRIVEL_SERVICE_ORIGIN, when set, replaces the origin of the policy's addresses, as it does
// for the clients.
using System.Security.Cryptography;
using System.Text.Json;

const int UnknownTarget = 3;
try
{
    var options = new Dictionary<string, string>();
    for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
    if (!options.TryGetValue("--policy", out var policyPath) || !options.TryGetValue("--state", out var state)
        || !options.TryGetValue("--target", out var target))
        throw new ArgumentException("usage: --policy <file> --state <folder> --target <path>");
    using var policy = JsonDocument.Parse(File.ReadAllBytes(policyPath));
    var metadataUrl = Rebase(new Uri(policy.RootElement.GetProperty("metadataUrl").GetString()!));
    var targetsUrl = Rebase(new Uri(policy.RootElement.GetProperty("targetsUrl").GetString()!));

    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    var metadata = await http.GetByteArrayAsync(new Uri(metadataUrl, "targets.json"));
    Directory.CreateDirectory(state);
    File.WriteAllBytes(Path.Combine(state, "targets.json"), metadata);

    using var targets = JsonDocument.Parse(metadata);
    if (!targets.RootElement.GetProperty("targets").TryGetProperty(target, out var expected))
        return UnknownTarget;
    var bytes = await http.GetByteArrayAsync(new Uri(targetsUrl, target));
    if (bytes.LongLength != expected.GetProperty("length").GetInt64()
        || Convert.ToHexStringLower(SHA256.HashData(bytes)) != expected.GetProperty("sha256").GetString())
        throw new InvalidDataException("Target does not match its metadata: " + target);
    using var output = Console.OpenStandardOutput();
    output.Write(bytes);
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
    return 1;
}

// The local service serves the repository under the same paths on another origin.
static Uri Rebase(Uri address) => Environment.GetEnvironmentVariable("DALRIVEL_SERVICE_ORIGIN") is { Length: > 0 } origin
    ? new Uri(new Uri(origin), address.PathAndQuery) : address;
