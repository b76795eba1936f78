namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>A tag combination in a period of a shared report's table: its name, its notes and its hours.</summary>
public class SharedReportTableGroupItemViewModel
{
	public SharedReportTableGroupItemViewModel(string name, string notes, double totalHours)
	{
		Name = name;
		Notes = notes;
		TotalHours = totalHours;
	}

	public string Name { get; }

	public string Notes { get; }

	public double TotalHours { get; }
}
