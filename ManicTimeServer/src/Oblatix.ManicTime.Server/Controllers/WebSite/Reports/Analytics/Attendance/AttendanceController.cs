/*
 * Serves two authorized GET endpoints for the attendance analytics report. Both parse the from/to
 * strings to dates, run the active-days report query with the same filters, and read the
 * attendance filter as an integer. The summary endpoint then adds the work days of the range and
 * builds per-item view models. The details endpoint instead adds expected work seconds, leaves and
 * work-free days. AttendanceDetailsViewModel turns those inputs into detail items and derives its
 * header and legend from that same item array.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Attendance
{
	/// <summary>
	/// Both actions are relative to this route: the empty template maps Get to the route itself,
	/// and getDetails maps to its subpath.
	/// </summary>
	[Route("ui-api/analytics/attendance")]
	public class AttendanceController : Controller
	{
		/// <summary>
		/// Services are injected once per controller instance and are only read by the actions.
		/// </summary>
		private readonly ActiveDaysReport _activeDaysReport;
		private readonly RangeServiceProvider _rangeServiceProvider;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly RequestStore _requestStore;
		private readonly LeaveControllerService _leaveControllerService;
		private readonly WorkFreeDaysService _workFreeDaysService;

		public AttendanceController(
			ActiveDaysReport activeDaysReport,
			RangeServiceProvider rangeServiceProvider,
			GlobalAppSettings globalAppSettings,
			RequestStore requestStore,
			LeaveControllerService leaveControllerService,
			WorkFreeDaysService workFreeDaysService
		)
		{
			_activeDaysReport = activeDaysReport;
			_rangeServiceProvider = rangeServiceProvider;
			_globalAppSettings = globalAppSettings;
			_requestStore = requestStore;
			_leaveControllerService = leaveControllerService;
			_workFreeDaysService = workFreeDaysService;
		}

		[Authorize]
		[HttpGet("")]
		public async Task<object> Get(string from, string to, int? teamId, string[] userIds, int groupBy,
			string daysOfWeek, string hoursOfDay,
			string attendanceFilter, CancellationToken cancellationToken)
		{
			var fromDate = from.ToDate();
			var toDate = to.ToDate();
			// The integer is cast straight to the enum without a range check, so any number
			// reaches GroupByUnit, while the report query itself still receives the raw int.
			var groupByUnit = (GroupByUnit)groupBy;

			var result = await _activeDaysReport.GetAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);

			// A missing or non-numeric filter leaves attendanceFilterValue at 0, because the
			// result of TryParse is ignored.
			int.TryParse(attendanceFilter, out var attendanceFilterValue);

			var rangeService = await _rangeServiceProvider.CreateAsync(CancellationToken.None);
			// Work days for the whole from-to range are computed once and passed to the item
			// builder together with the current user's id.
			var workDays = rangeService.GetWorkDays(fromDate, toDate);

			var items = await AttendanceViewModelItem.CreateFromResult(
				fromDate,
				toDate,
				result,
				attendanceFilterValue,
				teamId,
				userIds,
				_requestStore.User.UserId,
				groupByUnit,
				_leaveControllerService,
				workDays).ConfigureAwait(false);

			return new AttendanceViewModel(items);
		}

		[Authorize]
		[HttpGet("getDetails")]
		public async Task<object> GetDetails(string from, string to, int? teamId, string[] userIds, int groupBy,
			string daysOfWeek, string hoursOfDay,
			string attendanceFilter, bool singleUserDetails, CancellationToken cancellationToken)
		{
			var fromDate = from.ToDate();
			var toDate = to.ToDate();
			var groupByUnit = (GroupByUnit)groupBy;

			var result = await _activeDaysReport.GetAsync(from, to, teamId, userIds, groupBy, daysOfWeek, hoursOfDay, cancellationToken);
			var workExpectedHours = _globalAppSettings.GetSnapshot().GetWorkTimeExpectedWorkHours();
			// The Hours value of the configured expected work time becomes whole seconds and is
			// passed on as minActiveTimeInSeconds; for example, 8 hours gives 28800.
			var expectedUserWorkSeconds = Convert.ToInt32(TimeSpan.FromHours(workExpectedHours.Hours).TotalSeconds);

			var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken).ConfigureAwait(false);

			int.TryParse(attendanceFilter, out var attendanceFilterValue);

			LeaveWithUserAndDateTime[] leaves = Array.Empty<LeaveWithUserAndDateTime>();
			// The condition reduces to "not grouped by person, or a single-user view", so leaves
			// are skipped only for the multi-user per-person breakdown, which then receives the
			// empty array.
			if (groupByUnit != GroupByUnit.Person && !singleUserDetails
			    || singleUserDetails)
			{
				leaves = await _leaveControllerService.GetForUsersAsync(
					teamId,
					userIds,
					_requestStore.User.UserId,
					groupByUnit,
					cancellationToken
				).ConfigureAwait(false);
			}

			// Work-free days are loaded without a date filter and handed to the item builder
			// alongside the range service.
			var workFreeDays = await _workFreeDaysService.GetAsync(cancellationToken).ConfigureAwait(false);

			return AttendanceDetailsViewModel.CreateFromResult(
				fromDate,
				toDate,
				result,
				expectedUserWorkSeconds,
				attendanceFilterValue,
				rangeService,
				leaves,
				singleUserDetails,
				_leaveControllerService,
				workFreeDays
			);
		}
	}

	/// <summary>
	/// Response for the details endpoint: its header, items and legend are all built from one item
	/// array, so they describe the same rows.
	/// </summary>
	public class AttendanceDetailsViewModel
	{
		public AttendanceViewModelHeader Header { get; set; }
		public AttendanceDetailsViewModelItem[] Items { get; set; }

		public AttendanceLegend Legend { get; set; }

		public static AttendanceDetailsViewModel CreateFromResult(
			Date fromDate,
			Date toDate,
			ActiveDaysResult activeDaysResult,
			int minActiveTimeInSeconds,
			int attendanceFilter,
			RangeService rangeService,
			LeaveWithUserAndDateTime[] leaves,
			bool isSingleUser,
			LeaveControllerService leaveControllerService,
			WorkFreeDay[] workFreeDays
		)
		{
			var activeDaysInfoViewModelItems = AttendanceDetailsViewModelItem.CreateFromResult(
				fromDate,
				toDate,
				activeDaysResult,
				minActiveTimeInSeconds,
				rangeService,
				leaves,
				attendanceFilter,
				isSingleUser,
				workFreeDays
			);

			// The legend is built after the items because it is computed from them.
			var legend = leaveControllerService.CreateAttendanceLegendData(activeDaysInfoViewModelItems);

			return new AttendanceDetailsViewModel
			{
				Header = new AttendanceViewModelHeader(activeDaysInfoViewModelItems),
				Items = activeDaysInfoViewModelItems,

				Legend = legend
			};
		}
	}
}
