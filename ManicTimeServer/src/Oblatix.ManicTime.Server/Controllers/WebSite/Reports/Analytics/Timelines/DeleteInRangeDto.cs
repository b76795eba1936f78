using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>What to delete: the timelines and the time ranges (web UI times).</summary>
public class DeleteInRangeDto
{
	public string[]? TimelineKeys { get; set; }

	public Interval<long>[]? Selections { get; set; }
}
