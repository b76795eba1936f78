using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

/// <summary>A found activity as the web UI shows it; times in the web UI's form (<see cref="JsonHelper"/>).</summary>
public record SearchActivityDto(int ActivityId, string TimelineKey, string Name, string? GroupName, string? Notes, long StartTime, long EndTime)
{
	public static SearchActivityDto Create(ActivityReportActivity activity)
	{
		// A group list is shown by its tag combination display name. Otherwise the plain group
		// name is used, or null when there is neither.
		var groupName = activity.GroupList != null ? TagUtil.GetTagCombinationDisplayName(activity.GroupList.Name) : activity.Group?.Name;
		return new SearchActivityDto(activity.ActivityId, activity.TimelineKey, activity.Name, groupName, activity.Notes,
			JsonHelper.ToJsonDateTime(activity.StartTime), JsonHelper.ToJsonDateTime(activity.EndTime));
	}
}
