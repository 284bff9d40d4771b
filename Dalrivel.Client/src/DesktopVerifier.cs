using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Dalrivel.Contracts;
using Dalrivel.Core;

namespace Dalrivel.Client;

/// <summary>
/// Hands out release documents only after the release repository's trust chain has vouched for
/// them.
/// </summary>
public interface IReleaseDocumentSource
{
    Task<AuthenticatedDocument> Read(string target, CancellationToken ct = default);
    /// <summary>
    /// Null when the repository lists no such target, so an optional document may be absent.
    /// </summary>
    Task<AuthenticatedDocument?> ReadOptional(string target, CancellationToken ct = default);
}

/// <summary>
/// The bytes of one repository target, exactly as the trust chain verified them.
/// </summary>
public sealed record AuthenticatedDocument(string TargetPath, ReadOnlyMemory<byte> Bytes);

/// <summary>
/// The verifier program, the trust policy it reads and the folder where it keeps the trusted
/// metadata between runs.
/// </summary>
public sealed record DesktopVerifierConfiguration(string Verifier, string Policy, string State);

/// <summary>
/// Reads release documents through the release verifier program, one run per target:
/// <c>Verifier --policy &lt;file&gt; --state &lt;folder&gt; --target &lt;path&gt;</c>.
/// Exit code 0 means standard output carries the verified bytes of the target;
/// <see cref="UnknownTarget"/> means the repository lists no such target; any other exit code is a
/// failed verification, explained on standard error. The program inherits this process's
/// environment, so DALRIVEL_SERVICE_ORIGIN, when set, points it at the same origin as the clients.
/// </summary>
public sealed class DesktopVerifier(DesktopVerifierConfiguration configuration, AppLog log) : IReleaseDocumentSource
{
    public const int UnknownTarget = 3;
    private const int MaximumDocumentBytes = 5242880;
    private const int MaximumErrorBytes = 4096;

    public async Task<AuthenticatedDocument> Read(string target, CancellationToken ct = default) =>
        await Run(target, ct) ?? throw new InvalidDataException("Release repository has no target " + target);

    public Task<AuthenticatedDocument?> ReadOptional(string target, CancellationToken ct = default) => Run(target, ct);

    private async Task<AuthenticatedDocument?> Run(string target, CancellationToken ct)
    {
        PatchImportManifest.ValidatePath(target);
        Directory.CreateDirectory(configuration.State);
        var start = new ProcessStartInfo(configuration.Verifier)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        // An argument list, not a command line, so no path is ever split or quoted wrongly.
        foreach (var argument in new[] { "--policy", configuration.Policy, "--state", configuration.State, "--target", target })
            start.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(start) ?? throw new IOException("Release verifier did not start"); }
        catch (Win32Exception error) { throw new IOException("Release verifier is unavailable", error); }
        using (process)
        {
            try
            {
                // Both streams are drained at once, so a verifier that fills one pipe cannot stall
                // on the other.
                var errors = Collect(process.StandardError.BaseStream, MaximumErrorBytes, false, ct);
                var output = Collect(process.StandardOutput.BaseStream, MaximumDocumentBytes, true, ct);
                var bytes = await output;
                var message = Encoding.UTF8.GetString(await errors).Trim();
                await process.WaitForExitAsync(ct);
                if (process.ExitCode == 0) return new AuthenticatedDocument(target, bytes);
                if (process.ExitCode == UnknownTarget) return null;
                log.Write(LogLevel.Error, $"release.verifier_failed target={target} exitCode={process.ExitCode}");
                throw new InvalidDataException($"Release verification failed ({process.ExitCode}): {message}");
            }
            catch
            {
                // A refused, oversized or cancelled run leaves no verifier behind.
                if (!process.HasExited) process.Kill(true);
                throw;
            }
        }
    }

    /// <summary>
    /// Reads a stream to its end, keeping at most limit bytes: past the limit a document is
    /// refused, while an error text is only cut short.
    /// </summary>
    private static async Task<byte[]> Collect(Stream input, int limit, bool refuseLonger, CancellationToken ct)
    {
        using var bytes = new MemoryStream();
        var buffer = new byte[65536];
        for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
        {
            if (bytes.Length + read > limit && refuseLonger) throw new InvalidDataException("Release document exceeds its limit");
            bytes.Write(buffer, 0, (int)Math.Min(read, limit - bytes.Length));
        }
        return bytes.ToArray();
    }
}
