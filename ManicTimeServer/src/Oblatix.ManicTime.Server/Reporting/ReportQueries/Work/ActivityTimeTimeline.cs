/*
 * Records for activity time queries: a date range with a timeline filter, and for each timeline
 * its owner, environment, schema, first start, last end and activity times.
 */
using System;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work
{
    public record ActivityTimeTimelineQuery(DateOnly From, DateOnly To, Func<Timeline, bool> Filter);

    public record ActivityTimeTimeline(int OwnerId, string EnvironmentId, string SchemaName, DateTimeSeconds FirstActivityStartTime, DateTimeSeconds LastActivityEndTime, Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityTime[] ActivityTimes);
}
