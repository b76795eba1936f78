/*
 * Serves the total-hours analytics endpoints. Each action parses the day-of-week filter, loads the
 * active-days report for the requested range, team, users and grouping, builds a range service,
 * and reads one snapshot of global settings. The snapshot supplies the expected daily work hours
 * and the active-time source. Those values and the parsed days go to a view model factory that
 * shapes the response. The details action also loads work-free days and passes them to a separate
 * details view model.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours
{
    [Route("ui-api/analytics/totalHours")]
    public class TotalHoursController : Controller
    {
        private readonly ActiveDaysReport _activeDaysReport;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly WorkFreeDaysService _workFreeDaysService;

        public TotalHoursController(
			ActiveDaysReport activeDaysReport,
            RangeServiceProvider rangeServiceProvider,
			GlobalAppSettings globalAppSettings,
            WorkFreeDaysService workFreeDaysService)
        {
            _activeDaysReport = activeDaysReport;
            _rangeServiceProvider = rangeServiceProvider;
			_globalAppSettings = globalAppSettings;
            _workFreeDaysService = workFreeDaysService;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<object> Get(string from, string to, int? teamId, string[] userIds, string daysOfWeek, string hoursOfDay, int groupBy, CancellationToken cancellationToken)
        {
            var parsedDaysOfWeek = AnalyticsService.ParseDaysOfWeek(daysOfWeek);
            // The raw daysOfWeek string goes to the report, while the parsed array goes to the
            // view model; both come from the same query value.
            var result = await _activeDaysReport.GetAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);
            var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);
			// One snapshot is read per request, so the expected hours and the active-time source
			// passed below come from the same settings state.
			var globalSettingsSnapshot = _globalAppSettings.GetSnapshot();

			return TotalHoursViewModel.CreateFromResult(result, rangeService, globalSettingsSnapshot.GetWorkTimeExpectedWorkHours().Hours, parsedDaysOfWeek, globalSettingsSnapshot.GetWorkTimeActiveTime().Source);
        }

        [Authorize]
        [HttpGet]
        [Route("details")]
        public async Task<object> Details(string from, string to, int? teamId, string[] userIds, string daysOfWeek, string hoursOfDay, int groupBy, CancellationToken cancellationToken)
        {
            var parsedDaysOfWeek = AnalyticsService.ParseDaysOfWeek(daysOfWeek);
            var result = await _activeDaysReport.GetAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);
            var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);
			var globalSettingsSnapshot = _globalAppSettings.GetSnapshot();

			// Only the details view needs work-free days, so the Get action skips this lookup.
			var workFreeDays = await _workFreeDaysService.GetAsync(cancellationToken);

            return TotalHoursDetailsViewModel.CreateFromResult(result, rangeService, globalSettingsSnapshot.GetWorkTimeExpectedWorkHours().Hours, parsedDaysOfWeek, globalSettingsSnapshot.GetWorkTimeActiveTime().Source, workFreeDays);
        }
    }
}
