using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Reporting.CommonQueries;

/// <summary>A timeline a report reads, with its owner.</summary>
public record CommonReportTimeline(string TimelineKey, string TimelinePublishKey, string SchemaName, string EnvironmentId, ServerUser Owner)
{
	/// <summary>Only its owner sees what it holds.</summary>
	public bool IsPrivate { get; init; }

	/// <summary>The name of the device it comes from.</summary>
	public string? DeviceName { get; init; }
}
