using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;

/// <summary>The untagged time of the user on the (shifted) days from <see cref="FromDate"/> to <see cref="ToDate"/>.</summary>
public record GetUntaggedTimeQuery(Date FromDate, Date ToDate, DayStartShift DayStartShift, int UserId);
