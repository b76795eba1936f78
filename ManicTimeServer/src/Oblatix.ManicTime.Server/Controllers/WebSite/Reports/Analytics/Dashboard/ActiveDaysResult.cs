using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>The active days of each group (user, team, ...) between two days.</summary>
public class ActiveDaysResult
{
	/// <summary>
	/// The range as asked for, before any weekday filtering.
	/// </summary>
	public Date FromDate { get; init; }

	public Date ToDate { get; init; }

	public ActiveDaysGroupViewModel[] Groups { get; init; } = Array.Empty<ActiveDaysGroupViewModel>();
}
