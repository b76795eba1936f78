namespace Oblatix.ManicTime.Server.Settings;

/// <summary>A report mailed to <see cref="Recipients"/> weekly, monthly and/or yearly at <see cref="TimeOfDay"/>; kept in "emailReporting.reports".</summary>
public class EmailReport
{
	public string Id { get; set; }
	public bool IsWeeklySelected { get; set; }
	public bool IsMonthlySelected { get; set; }
	public bool IsYearlySelected { get; set; }
	/// <summary>
	/// Kept as an array; ServerMailReportSettings joins it with newlines.
	/// </summary>
	public string[] Recipients { get; set; }
	public int? TeamId { get; set; }
	public string Subject { get; set; }
	/// <summary>
	/// Maps to ServerMailReportSettings.StartTime.
	/// </summary>
	public TimeSpan TimeOfDay { get; set; }
}
