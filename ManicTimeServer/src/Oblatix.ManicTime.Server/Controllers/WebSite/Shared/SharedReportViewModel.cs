using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>A shared report: its name and, for each of its tag combinations, the tag report of the time tagged with it.</summary>
public class SharedReportViewModel
{
	public string Name { get; set; } = "";

	public SharedReportGroupViewModel[] Groups { get; set; } = Array.Empty<SharedReportGroupViewModel>();

	/// <summary>
	/// One group per tag combination, kept in the given order.
	/// </summary>
	public static SharedReportViewModel Create(string name, Tuple<string, TagReportResult>[] tagReportResultByTagCombination)
	{
		return new SharedReportViewModel
		{
			Name = name,
			Groups = tagReportResultByTagCombination.Select(a => SharedReportGroupViewModel.Create(a.Item1, a.Item2)).ToArray()
		};
	}
}
