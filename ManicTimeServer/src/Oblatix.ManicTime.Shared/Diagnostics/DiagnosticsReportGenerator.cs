/*
 * Gathers the fields of a DiagnosticsReport from the running process and its services. Version and
 * runtime text come from static sources and the data folder from a settings snapshot. The reports
 * database info, the user count and the timeline count come from the databases, awaited one after
 * another.
 */
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Diagnostics;

/// <summary>Makes the <see cref="DiagnosticsReport"/> of the server as it runs.</summary>
public class DiagnosticsReportGenerator
{
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IActivityReportDatabase _activityReportDatabase;
	private readonly IUserDatabase _userDatabase;
	private readonly ITimelineService _timelineService;

	public DiagnosticsReportGenerator(GlobalAppSettings globalAppSettings, IActivityReportDatabase activityReportDatabase, IUserDatabase userDatabase, ITimelineService timelineService)
	{
		_globalAppSettings = globalAppSettings;
		_activityReportDatabase = activityReportDatabase;
		_userDatabase = userDatabase;
		_timelineService = timelineService;
	}

	public async Task<DiagnosticsReport> CreateReportAsync(CancellationToken cancellationToken)
	{
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
		var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
		// Arguments follow the record's positional order. Users marked Deleted are left out of the
		// count, while every timeline returned is counted.
		return new DiagnosticsReport(
			SystemInfo.Current.ApplicationVersionString,
			RuntimeInformation.OSDescription,
			RuntimeInformation.FrameworkDescription,
			_globalAppSettings.GetSnapshot().DataDir(),
			await _activityReportDatabase.GetReportsServerInfoAsync(cancellationToken).ConfigureAwait(false),
			users.Count(a => !a.Deleted),
			timelines.Length);
	}
}
