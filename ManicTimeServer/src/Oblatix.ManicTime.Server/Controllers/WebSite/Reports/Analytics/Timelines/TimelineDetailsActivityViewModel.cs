/*
 * Turns an activity into one flat shape, from three sources: a report activity, an external-source
 * activity, or a report activity paired with its report groups. Each constructor converts times
 * with JsonHelper.ToJsonDateTime and fills the same fields: a display name, a billable flag, a
 * group id as text, an active flag and note text. The parameterless constructor sets nothing, so
 * every property keeps its default.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelineDetailsActivityViewModel
{
  public string? ActivityId { get; set; }
  /// <summary>
  /// The Actual times are the activity's own start and end. StartTime and EndTime come from the
  /// start and end arguments the caller passes in.
  /// </summary>
  public long ActualStartTime { get; set; }
  public long ActualEndTime { get; set; }
  public long StartTime { get; set; }
  public long EndTime { get; set; }

  public string? DisplayName { get; set; }
  public bool IsBillable { get; set; }

  public string? GroupId { get; set; }
  public bool IsActive { get; set; }

  public string? TextData { get; set; }
  /// <summary>
  /// No constructor sets Row, so it stays 0 unless it is assigned afterwards.
  /// </summary>
  public int Row { get; set; }

  public TimelineDetailsActivityViewModel()
  {
  }

  public TimelineDetailsActivityViewModel(ActivityReportActivity activity, DateTimeOffset start, DateTimeOffset end, bool removeLabels)
  {
    ActivityId = activity.ActivityId.ToString();
    StartTime = JsonHelper.ToJsonDateTime(start);
    EndTime = JsonHelper.ToJsonDateTime(end);
    ActualStartTime = JsonHelper.ToJsonDateTime(activity.StartTime);
    ActualEndTime = JsonHelper.ToJsonDateTime(activity.EndTime);
    // When removeLabels is true, the name goes through TagUtil.GetTagCombinationDisplayName.
    // IsBillable is still judged from the raw name, so a label hidden from the display still
    // counts.
    DisplayName = removeLabels ? TagUtil.GetTagCombinationDisplayName(activity.Name) : activity.Name;
    IsBillable = TagLabels.IsBillable(activity.Name);
    // GroupListId is used when it has a value, and GroupId otherwise. The chosen id is then turned
    // into text.
    GroupId = (activity.GroupListId ?? activity.GroupId).ToString();
    // A null IsActive counts as active.
    IsActive = activity.IsActive ?? true;
    TextData = activity.Notes;
  }

  public TimelineDetailsActivityViewModel(ExternalSourceActivity activity, DateTimeOffset start, DateTimeOffset end, bool removeLabels)
  {
    // This source already gives ActivityId and GroupId as text, so they are copied without
    // conversion. IsActive is always true here.
    ActivityId = activity.ActivityId;
    StartTime = JsonHelper.ToJsonDateTime(start);
    EndTime = JsonHelper.ToJsonDateTime(end);
    ActualStartTime = JsonHelper.ToJsonDateTime(activity.StartTime);
    ActualEndTime = JsonHelper.ToJsonDateTime(activity.EndTime);
    DisplayName = removeLabels ? TagUtil.GetTagCombinationDisplayName(activity.Name) : activity.Name;
    IsBillable = TagLabels.IsBillable(activity.Name);
    GroupId = activity.GroupId;
    IsActive = true;
    TextData = activity.Description;
  }

  public TimelineDetailsActivityViewModel(ActivityReportActivity activity, IEnumerable<Oblatix.ManicTime.Shared.Reporting.ReportGroup> groups, DateTimeOffset start, DateTimeOffset end)
  {
    ActivityId = activity.ActivityId.ToString();
    ActualStartTime = JsonHelper.ToJsonDateTime(activity.StartTime);
    ActualEndTime = JsonHelper.ToJsonDateTime(activity.EndTime);
    StartTime = JsonHelper.ToJsonDateTime(start);
    EndTime = JsonHelper.ToJsonDateTime(end);

    // The name and billable flag come from the groups through TimelinesViewHelper, not from
    // activity.Name.
    DisplayName = TimelinesViewHelper.GetTagName(groups);
    IsBillable = TimelinesViewHelper.IsTagBillable(groups);

    // Only GroupListId is used, with no fallback to GroupId.
    GroupId = activity.GroupListId.ToString();
    IsActive = true;
    TextData = activity.Notes;
  }
}
