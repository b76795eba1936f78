using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>
/// The time of a shared report's tag combination: the tag combinations that start with it, the most time first, with their
/// hours in total and a column (the first days of <see cref="Columns"/>, when totalled by days or weeks).
/// </summary>
public class SharedReportGroupViewModel
{
	public string TagCombination { get; set; } = "";

	public Date[] Columns { get; set; } = Array.Empty<Date>();

	public SharedReportGroupItemViewModel[] Items { get; set; } = Array.Empty<SharedReportGroupItemViewModel>();

	public double TotalHours { get; set; }

	public static SharedReportGroupViewModel Create(string tagCombination, TagReportResult result)
	{
		// TotalSeconds[i] holds the row total first and then one value per column. For example,
		// [7200, 3600, 3600] gives TotalHours 2 and ColumnHours [1, 1].
		var items = result.Rows.Select((a, i) => new SharedReportGroupItemViewModel
		{
			Key = a.Key,
			Name = a.Name,
			Color = a.Color,
			TotalHours = TimeSpan.FromSeconds(result.TotalSeconds[i][0]).TotalHours,
			ColumnHours = result.TotalSeconds[i].Skip(1).Select(b => TimeSpan.FromSeconds(b).TotalHours).ToArray()
		}).ToArray();

		return new SharedReportGroupViewModel
		{
			TagCombination = tagCombination,
			Columns = result.Columns,
			Items = items,
			TotalHours = items.Sum(a => a.TotalHours)
		};
	}
}
