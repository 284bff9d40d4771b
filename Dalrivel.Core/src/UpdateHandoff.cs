using System.Diagnostics;
using System.Text.Json;
using Dalrivel.Contracts;

namespace Dalrivel.Core;

/// <summary>
/// ParentId and ParentStartTicks identify the process that created the request; CreatedAt limits
/// how long the request can be claimed.
/// </summary>
public sealed record UpdateRequest(string OperationId, string SourceRelease, PreparedRuntime Prepared,
	int ParentId, long ParentStartTicks, DateTimeOffset CreatedAt);

/// <summary>
/// Crash-safe creation and one-time claim of a change from the selected release. It is outside every
/// runtime so a waiting source cannot block replacing its own directory.
/// </summary>
public sealed class UpdateHandoff(string dataDirectory)
{
	private string Folder => SafePath.Under(FolderPaths.Normalize(dataDirectory), "update-requests");

	private string PathFor(string operation, string extension)
	{
		ReleaseDocuments.Require(Guid.TryParseExact(operation, "N", out _), "Invalid update operation");
		return SafePath.Under(Folder, operation + extension);
	}

	/// <summary>
	/// Writes one request file per fresh operation id and flushes it to disk before returning, so
	/// the claimer finds complete content.
	/// </summary>
	public UpdateRequest Create(string sourceRelease, PreparedRuntime prepared)
	{
		using Process current = Process.GetCurrentProcess();
		UpdateRequest request = new(Guid.NewGuid().ToString("N"), sourceRelease, prepared,
			current.Id, current.StartTime.ToUniversalTime().Ticks, DateTimeOffset.UtcNow);
		Validate(request);
		System.IO.Directory.CreateDirectory(Folder);
		using FileStream stream = new(PathFor(request.OperationId, ".json"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
		JsonSerializer.Serialize(stream, request, PatchImportManifest.Json);
		stream.Flush(true);
		return request;
	}

	public UpdateRequest Claim(string operation)
	{
		string final = PathFor(operation, ".json");
		// Rejects files over 16384 bytes before any bytes are read.
		if (new FileInfo(final).Length > 16384) throw new InvalidDataException("Update handoff exceeds its limit");
		UpdateRequest request = ReleaseDocuments.Read<UpdateRequest>(File.ReadAllBytes(final), 5242880);
		Validate(request);
		// Ties the file name to its content, so a request copied under another id's name is
		// refused.
		ReleaseDocuments.Require(request.OperationId == operation, "Update operation differs from its request");
		// The rename makes the claim one-time: a second Claim finds no .json and fails on the size
		// check.
		File.Move(final, PathFor(operation, ".claimed"));
		return request;
	}

	/// <summary>
	/// Finish removes a claimed request and Cancel removes an unclaimed one.
	/// </summary>
	public void Finish(UpdateRequest request) => File.Delete(PathFor(request.OperationId, ".claimed"));
	public void Cancel(UpdateRequest request) => File.Delete(PathFor(request.OperationId, ".json"));

	public static void Validate(UpdateRequest request)
	{
		// CreatedAt must fall between now minus 10 minutes and now plus 30 seconds, so a request
		// written 11 minutes ago fails and one stamped 20 s ahead passes; the target release must
		// differ from the source, and the descriptor hash must be 64 lowercase hex characters.
		bool ok = Guid.TryParseExact(request.OperationId, "N", out _) && ReleaseDocuments.Id(request.SourceRelease) &&
			request.Prepared is not null && ReleaseDocuments.Id(request.Prepared.ReleaseId) &&
			request.Prepared.ReleaseId != request.SourceRelease && ReleaseDocuments.Sequence(request.Prepared.ReleaseSequence) &&
			request.Prepared.DescriptorSha256?.Length == 64 && request.Prepared.DescriptorSha256.All(char.IsAsciiHexDigitLower) &&
			request.ParentId > 0 && request.ParentStartTicks > 0 &&
			request.CreatedAt <= DateTimeOffset.UtcNow.AddSeconds(30) && request.CreatedAt >= DateTimeOffset.UtcNow.AddMinutes(-10);
		ReleaseDocuments.Require(ok, "Invalid or expired update handoff");
	}

	public static async Task WaitForParent(UpdateRequest request, string expectedExecutable, CancellationToken cancellation)
	{
		Process process;
		try { process = Process.GetProcessById(request.ParentId); }
		catch (ArgumentException) { return; }
		using (process)
		{
			// A process with this id that has already exited leaves nothing to wait for.
			if (process.HasExited) return;
			// A live process with this id but a different start time or executable fails the check
			// instead of being skipped.
			bool same = process.StartTime.ToUniversalTime().Ticks == request.ParentStartTicks && FolderPaths.Normalize(process.MainModule?.FileName ?? throw new IOException("Update parent is unavailable")).Equals(FolderPaths.Normalize(expectedExecutable), StringComparison.OrdinalIgnoreCase);
			ReleaseDocuments.Require(same, "Update parent identity changed");
			await process.WaitForExitAsync(cancellation);
		}
	}
}
