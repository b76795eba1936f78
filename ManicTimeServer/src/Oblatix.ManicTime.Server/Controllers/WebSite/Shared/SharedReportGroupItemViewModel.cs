namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>A tag combination of a shared report: its hours in total and in each column of its group.</summary>
public class SharedReportGroupItemViewModel
{
	public string Key { get; set; } = "";

	public string Name { get; set; } = "";

	public string? Color { get; set; }

	public double TotalHours { get; set; }

	/// <summary>
	/// One value per entry of the group's Columns, in the same order, excluding the total.
	/// </summary>
	public double[] ColumnHours { get; set; } = Array.Empty<double>();
}
