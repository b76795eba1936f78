namespace Oblatix.ManicTime.Server.Settings;

/// <summary>When the <see cref="EmailReport"/> of the same <see cref="Id"/> was last sent; kept in "emailReportingState.reports".</summary>
public class EmailReportState
{
	/// <summary>
	/// Ties this state to the EmailReport with the same Id.
	/// </summary>
	public string Id { get; set; }
	public DateTime? WeeklyLastSent { get; set; }
	public DateTime? MonthlyLastSent { get; set; }
	public DateTime? YearlyLastSent { get; set; }
}
