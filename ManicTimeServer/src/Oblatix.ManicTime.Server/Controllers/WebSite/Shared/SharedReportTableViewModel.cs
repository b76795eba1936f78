namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>The table of a shared report: its tag combinations by period (day, week, ...), each with its hours and notes.</summary>
public class SharedReportTableViewModel
{
	public SharedReportTableGroupViewModel[] Groups { get; set; } = Array.Empty<SharedReportTableGroupViewModel>();
}
