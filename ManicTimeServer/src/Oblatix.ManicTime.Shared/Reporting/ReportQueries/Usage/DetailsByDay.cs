namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.Usage;

/// <summary>The usage detail rows of a day.</summary>
public class DetailsByDay
{
	public DateTime Date { get; set; }

	/// <summary>
	/// This stays null until it is set; there is no empty default.
	/// </summary>
	public DetailRow[]? DetailRows { get; set; }
}
