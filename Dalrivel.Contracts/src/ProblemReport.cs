/*
 * Defines the JSON shape of a problem report and the checks it must pass before use. The records
 * reject unknown JSON members, and the draft leaves out a null patch version or system block when
 * written. Validate checks identity and text fields, then the optional system block, then each
 * log's name, content and combined size, with every failure reported through
 * ReleaseDocuments.Require.
 */
using System.Text.Json.Serialization;

namespace Dalrivel.Contracts;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProblemReportSystem(string Windows, string Cpu, string Gpu, int RamGiB);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProblemReportLog(string Name, string Text);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ProblemReportDraft(string GameId, string Message, string AppVersion,
	ProblemReportLog[] Logs, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PatchVersion = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ProblemReportSystem? System = null)
{
	public const int MaxLogBytes = 1024 * 1024;
	public const int MaxBodyBytes = 2 * 1024 * 1024;
	public void Validate()
	{
		// Text needs a non-blank value within a length counted in UTF-16 chars, with no control
		// characters except newline, carriage return and tab.
		ReleaseDocuments.Require(ReleaseDocuments.Id(GameId) && Text(Message, 8000)
			&& Text(AppVersion, 80) && (PatchVersion is null || Text(PatchVersion, 80))
			&& Logs is { Length: <= 4 }, "Invalid problem report");
		if (System is { } system) ReleaseDocuments.Require(Text(system.Windows, 200) && Text(system.Cpu, 200)
			&& Text(system.Gpu, 200) && system.RamGiB is >= 0 and <= 65536, "Invalid system details");
		// Case-insensitive so "dalrivel.log" and "DALRIVEL.log" count as the same file.
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		long total = 0;
		// An empty Logs array passes the loop and leaves total at zero.
		foreach (var log in Logs)
		{
			// Allowed names are DALRIVEL.log and DALRIVEL-2 through -4.log, matching the four-log
			// limit.
			ReleaseDocuments.Require(log is not null && log.Name is not null && global::System.Text.RegularExpressions.Regex.IsMatch(log.Name,
				@"^DALRIVEL(?:-[2-4])?\.log$") && names.Add(log.Name) && log.Text is not null && PlainText(log.Text)
				&& !global::System.Text.RegularExpressions.Regex.IsMatch(log.Text, @"(?i)<\s*(?:script|iframe|object|embed|html|svg)\b|<\?php|(?:^|\n)\s*#!/"), "Invalid report log");
			// Size is counted in UTF-8 bytes, so 600,000 two-byte characters add 1,200,000 and
			// fail the 1,048,576 limit below, which applies to all logs together.
			total += global::System.Text.Encoding.UTF8.GetByteCount(log.Text);
		}
		ReleaseDocuments.Require(total <= MaxLogBytes, "Report logs exceed 1 MiB");
	}
	/// <summary>
	/// An empty string passes, since All is true for no characters.
	/// </summary>
	public static bool PlainText(string value) => value.All(c => !char.IsControl(c) || c is '\n' or '\r' or '\t');
	internal static bool Text(string value, int max) => !string.IsNullOrWhiteSpace(value)
		&& value.Length <= max && PlainText(value);
}

public sealed record ProblemReportReceipt(string ReportId, string State = "submitted");
