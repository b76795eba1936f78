namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.RecentTags;

/// <summary>The tag combinations last tagged with on the tags timelines (by publish key).</summary>
public record GetRecentTagsQuery(string[] TimelinePublishKeys);
