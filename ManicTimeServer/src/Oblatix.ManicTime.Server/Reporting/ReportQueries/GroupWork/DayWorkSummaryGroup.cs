namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>A row of a group work report: a person, a person's device, a team or everyone ("All", no id).</summary>
public record DayWorkSummaryGroup(string? Id, string Name);
