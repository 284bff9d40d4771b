/*
 * Copies the installed launcher into a per-operation temporary directory so it can run as a
 * separate removal worker, and records which process staged it. The origin calls Stage, which
 * checks the launcher against its manifest entry by length and SHA-256, copies it unless a copy
 * already exists, re-checks the copy and writes parent.json. The worker then calls ValidateWorker
 * to confirm it runs from that path unmodified, and WaitForOrigin to wait until the staging
 * process exits. Every path comes from the operation id.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

public sealed class UninstallHandoff(string temporaryRoot)
{
	private string DirectoryFor(string operation)
	{
		// The "N" format accepts only 32 hex digits without hyphens, so the directory name cannot
		// carry separators.
		ReleaseDocuments.Require(Guid.TryParseExact(operation, "N", out _), "Invalid removal operation");
		return SafePath.Under(FolderPaths.Normalize(temporaryRoot), "DALRIVEL-remove-" + operation);
	}

	public string WorkerPath(string operation) => SafePath.Under(DirectoryFor(operation), "DALRIVEL.Uninstall.exe");
	/// <summary>
	/// The path is quoted so spaces in the temporary root stay one argument; the operation id needs
	/// no quotes because WorkerPath has already checked that it is hex only.
	/// </summary>
	public string WorkerCommand(string operation) => "\"" + WorkerPath(operation) + "\" --uninstall-worker " + operation;
	public async Task<string> Stage(RuntimeRemovalPlan plan, CancellationToken ct = default)
	{
		// Single throws if the plan has no launcher entry or more than one.
		ManifestFile expected = plan.Files.Single(f => f.Path == "DALRIVEL.Launcher.exe");
		string source = SafePath.Under(plan.Root, expected.Path), destination = WorkerPath(plan.OperationId);
		await VerifyExecutable(source);
		System.IO.Directory.CreateDirectory(DirectoryFor(plan.OperationId));
		// A copy left by an earlier attempt is reused, and the check below still rejects it if it
		// differs; CreateNew fails if a file appears between the check and the open.
		if (!System.IO.File.Exists(destination))
		{
			await using FileStream input = System.IO.File.OpenRead(source); await using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true);
			// Flush(true) pushes the copy to disk before it is hashed and handed off.
			await input.CopyToAsync(output, ct); output.Flush(true);
		}
		await VerifyExecutable(destination);
		using Process current = Process.GetCurrentProcess();
		// The start time is stored with the id because ids can be reused; WaitForOrigin compares
		// both values.
		JsonStore.Write(SafePath.Under(DirectoryFor(plan.OperationId), "parent.json"), new Parent(current.Id, current.StartTime.ToUniversalTime().Ticks));
		return destination;

		async Task VerifyExecutable(string path)
		{
			await using FileStream stream = System.IO.File.OpenRead(path);
			// Length is compared first, so a file with the wrong size is rejected without being
			// hashed.
			bool ok = stream.Length == expected.Length && Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct)) == expected.Sha256;
			ReleaseDocuments.Require(ok, "Removal helper differs from the installed launcher");
		}
	}

	public async Task ValidateWorker(RuntimeRemovalPlan plan, string executable, CancellationToken ct = default)
	{
		ReleaseDocuments.Require(FolderPaths.Normalize(executable).Equals(WorkerPath(plan.OperationId), StringComparison.OrdinalIgnoreCase), "Removal helper ran outside its operation directory");
		ManifestFile expected = plan.Files.Single(f => f.Path == "DALRIVEL.Launcher.exe");
		await using FileStream stream = System.IO.File.OpenRead(executable);
		bool ok = stream.Length == expected.Length && Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct)) == expected.Sha256;
		ReleaseDocuments.Require(ok, "Removal helper was modified");
	}

	/// <summary>
	/// Returns at once if the recorded process is gone or the id now belongs to a process with a
	/// different start time; throws if the live process is not the plan's launcher.
	/// </summary>
	public async Task WaitForOrigin(RuntimeRemovalPlan plan, CancellationToken ct = default)
	{
		string handoff = SafePath.Under(DirectoryFor(plan.OperationId), "parent.json");
		// Limits the record to 4096 bytes before it is parsed.
		ReleaseDocuments.Require(new FileInfo(handoff).Length <= 4096, "Removal parent record exceeds limit");
		Parent parent = JsonStore.Read<Parent>(handoff);
		ReleaseDocuments.Require(parent.Id > 0 && parent.StartTicks > 0, "Invalid removal parent identity");
		Process process;
		try { process = Process.GetProcessById(parent.Id); }
		catch (ArgumentException) { return; }
		using (process)
		{
			if (process.HasExited || process.StartTime.ToUniversalTime().Ticks != parent.StartTicks) return;
			string? path = process.MainModule?.FileName ?? throw new IOException("Removal parent is unavailable");
			ReleaseDocuments.Require(FolderPaths.Normalize(path).Equals(SafePath.Under(plan.Root, "DALRIVEL.Launcher.exe"), StringComparison.OrdinalIgnoreCase), "Removal parent path differs");
			await process.WaitForExitAsync(ct);
		}
	}
	private sealed record Parent(int Id, long StartTicks);
}
