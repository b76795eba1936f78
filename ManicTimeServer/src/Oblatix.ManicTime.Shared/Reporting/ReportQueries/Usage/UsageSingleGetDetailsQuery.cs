namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Usage;

/// <summary>Which activities the usage details of a group show: on the days of the week and in the hours of the day given (all when null).</summary>
public record UsageSingleGetDetailsQuery(DayOfWeek[]? DaysOfWeek, int[]? HoursOfDay);
