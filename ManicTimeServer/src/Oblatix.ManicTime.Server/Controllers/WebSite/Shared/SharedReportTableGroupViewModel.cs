namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>
/// A period of a shared report's table: its first day (null for the whole range), its tag combinations and their hours
/// added up, shown unless the table was cut short within the period.
/// </summary>
public class SharedReportTableGroupViewModel
{
	public SharedReportTableGroupViewModel(DateTime date, SharedReportTableGroupItemViewModel[] items, double totalHours, bool showTotal)
	{
		// DateTime.MinValue marks the group covering the whole range and becomes a null Date.
		Date = date == DateTime.MinValue ? null : date;
		Items = items;
		TotalHours = totalHours;
		ShowTotal = showTotal;
	}

	public DateTime? Date { get; }

	public SharedReportTableGroupItemViewModel[] Items { get; }

	public double TotalHours { get; }

	public bool ShowTotal { get; }
}
