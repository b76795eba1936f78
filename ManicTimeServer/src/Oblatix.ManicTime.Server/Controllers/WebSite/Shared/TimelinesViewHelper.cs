/*
 * Builds, for the website's timeline views, a per-user list of environments (devices) with their
 * timelines, plus one synthetic "Productivity" entry per user when default categories have groups.
 * GetUserEnvironmentsAsync joins the team's analytics timelines, the website timelines and the
 * screenshot records. It groups them by owner and then by environment, and orders them by the
 * saved device display settings. FilterOutArchivedUsersWithNoDataAsync then prunes timelines of
 * archived users whose activity span does not cover a given day, dropping any environments and
 * users left empty. The translation loaded in the constructor lets GetDeviceName label the
 * server's own device; static helpers give timeline type order and names, activity rows, and tag
 * details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

public class TimelinesViewHelper
{
	/// <summary>
	/// Schema filter value that asks for the synthetic productivity entry; it also appears as the
	/// type name on that entry's single timeline.
	/// </summary>
	private const string ProductivityTimelineType = "Productivity";

	private readonly AnalyticsService _analyticsService;

	private readonly GlobalAppSettings _appSettings;

	private readonly ScreenshotsDatabase _screenshotsDatabase;

	private readonly ICategoryDatabase _categoryDatabase;

	private readonly IActivityReportDatabase _activityReportDatabase;

	private readonly ITimelineService _timelineService;

	private readonly IUserDatabase _userDatabase;

	private readonly TimelinesHandlerHelper _timelinesHandlerHelper;

	/// <summary>
	/// Assigned once by the constructor through Init and read by GetDeviceName when it adds the
	/// server suffix.
	/// </summary>
	private Translation _translation;

	public TimelinesViewHelper(TimelinesHandlerHelper timelinesHandlerHelper, AnalyticsService analyticsService, GlobalAppSettings appSettings, ScreenshotsDatabase screenshotsDatabase, ICategoryDatabase categoryDatabase, IActivityReportDatabase activityReportDatabase, ITimelineService timelineService, IUserDatabase userDatabase, TranslationCache translationCache)
	{
		_analyticsService = analyticsService;
		_appSettings = appSettings;
		_screenshotsDatabase = screenshotsDatabase;
		_categoryDatabase = categoryDatabase;
		_activityReportDatabase = activityReportDatabase;
		_timelineService = timelineService;
		_userDatabase = userDatabase;
		_timelinesHandlerHelper = timelinesHandlerHelper;
		// Blocks until the translation is loaded, so _translation is set before any GetDeviceName
		// call on this instance.
		Init(translationCache).Wait();
	}

	private async Task Init(TranslationCache cache)
	{
		_translation = await cache.GetTranslationAsync(false).ConfigureAwait(continueOnCapturedContext: false);
	}

	public async Task<UserDetailsViewModel[]> GetUserEnvironmentsAsync(string[] timelineSchemas, int? teamId, string[] userIds, bool userDefinedOrder, string serverDisplayName, bool asAnotherUser, CancellationToken cancellationToken)
	{
		CommonReportTimeline[] teamUserTimelines = await _analyticsService.GetTimelinesAsync(teamId: teamId, userIds: userIds, cancellationToken: CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		GetTimelinesResult timelinesResult = await _timelinesHandlerHelper.GetTimelinesForWebsiteAsync(null, false, null, null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		ScreenshotDocument[] screenshotDocuments = await _screenshotsDatabase.GetAllAsync(cancellationToken);
		// ToDictionary throws if two environments share an EnvironmentId.
		Dictionary<string, TimelineEnvironment> timelineEnvironmentByEnvironmentId = timelinesResult.TimelineEnvironments.ToDictionary((TimelineEnvironment a) => a.Environment.EnvironmentId);
		IGlobalAppSettingsSnapshot globalAppSettingsSnapshot = _appSettings.GetSnapshot();
		DeviceInfo deviceInfo = globalAppSettingsSnapshot.GetEnvironment();
		// With asAnotherUser, userIds must hold exactly one id (Single throws otherwise), and that
		// user's saved device order is used; without it, the server's own environment display list
		// is used. The result is null when no matching settings exist.
		EnvironmentDisplayItem[] environmentDisplayItems = (asAnotherUser ? globalAppSettingsSnapshot.GetEnvironmentDisplay()?.OtherUsers.SingleOrDefault((EnvironmentDisplaySettingsForOtherUsers a) => a.UserId == userIds.Single().AsInt32())?.SaveDeviceOrderViewModel : globalAppSettingsSnapshot.GetEnvironmentDisplay()?.Environments);
		Dictionary<string, (int, string)> environmentSettingsById = null;
		if (environmentDisplayItems != null && userDefinedOrder)
		{
			// Maps each saved environment id to its position in the saved list and its visibility.
			// For example, a saved list [A, B] gives A→(0, visA) and B→(1, visB). Duplicate ids
			// would throw here.
			environmentSettingsById = environmentDisplayItems.Select((EnvironmentDisplayItem a, int i) => (a, i)).ToDictionary<(EnvironmentDisplayItem, int), string, (int, string)>(((EnvironmentDisplayItem Item1, int) a) => a.Item1.EnvironmentId, ((EnvironmentDisplayItem Item1, int Item2) a) => (a.Item2, a.Item1.Visibility));
		}
		HashSet<string> timelineKeys = teamUserTimelines.Select((CommonReportTimeline a) => a.TimelineKey).ToHashSet();
		// Keeps only timelines the analytics query returned that also have a known environment, so
		// the dictionary indexer in the grouping below cannot miss.
		IEnumerable<Timeline> filteredTimelines = timelinesResult.Timelines.Where((Timeline a) => timelineKeys.Contains(a.TimelineKey) && timelineEnvironmentByEnvironmentId.ContainsKey(a.EnvironmentId));
		if (timelineSchemas != null && timelineSchemas.Length != 0)
		{
			// A null or empty schema list means all types are kept.
			filteredTimelines = filteredTimelines.Where((Timeline a) => timelineSchemas.Contains(a.Schema.Type.Name));
		}
		// Outer key is the owner's user id; the inner grouping is by TimelineEnvironment object,
		// giving one view model per environment holding its timelines.
		Dictionary<int, EnvironmentDetailsViewModel[]> timelineEnvironments = filteredTimelines
			.Select((Timeline a) => new { Timeline = a, Environment = timelineEnvironmentByEnvironmentId[a.EnvironmentId] })
			.GroupBy(a => a.Timeline.OwnerId)
			.ToDictionary(a => a.Key, a => a.GroupBy(e => e.Environment).Select(e => GetEnvironmentDetailsViewModel(e.Key, e.Select(t => t.Timeline))).ToArray());
		// Productivity is considered only when no schema filter is given or the filter names it,
		// and even then only if a default category has groups.
		bool isProductivityDefined = timelineSchemas == null || timelineSchemas.Length == 0 || timelineSchemas.Contains(ProductivityTimelineType);
		if (isProductivityDefined)
		{
			isProductivityDefined = await IsProductivityDefinedAsync(globalAppSettingsSnapshot, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		Dictionary<int, EnvironmentDetailsViewModel> productivityEnvironments = (isProductivityDefined ? GetProductivityEnvironmentsByUserIds() : null);
		// Users come from the union of both sources, so a user with only productivity data still
		// appears; timelinesResult.Users must have an entry for each such id. The server
		// environment comes first, then productivity, then saved order; ties are broken by device
		// name and then id. Users are sorted by display name.
		return timelineEnvironments.Keys.Union(productivityEnvironments?.Keys ?? Enumerable.Empty<int>())
			.Select((int userId) => new UserDetailsViewModel
			{
				DisplayName = timelinesResult.Users[userId].DisplayName,
				Environments = (timelineEnvironments.GetValueOrDefault(userId) ?? Enumerable.Empty<EnvironmentDetailsViewModel>())
					.Append(productivityEnvironments?.GetValueOrDefault(userId))
					.Where((EnvironmentDetailsViewModel a) => a != null)
					.OrderBy(GetEnvironmentOrder)
					.ThenBy((EnvironmentDetailsViewModel a) => a.DeviceName)
					.ThenBy((EnvironmentDetailsViewModel a) => a.EnvironmentId)
					.ToArray()
			})
			.OrderBy((UserDetailsViewModel a) => a.DisplayName)
			.ToArray();
		// Marks the environment whose id matches this server's own device as "Server" and shows
		// serverDisplayName for it; HasScreenshots is true if any screenshot record has the same
		// environment id.
		EnvironmentDetailsViewModel GetEnvironmentDetailsViewModel(TimelineEnvironment environment, IEnumerable<Timeline> timelines)
		{
			return new EnvironmentDetailsViewModel
			{
				EnvironmentId = environment.Environment.EnvironmentId,
				DeviceName = ((environment.Environment.EnvironmentId == deviceInfo.EnvironmentId) ? serverDisplayName : environment.DeviceDisplayName),
				OperatingSystemName = environment.Environment.OperatingSystemName,
				EnvironmentType = ((environment.Environment.EnvironmentId == deviceInfo.EnvironmentId) ? "Server" : "Device"),
				IsVisible = IsVisibleDevice(environment.Environment.EnvironmentId),
				HasScreenshots = screenshotDocuments.Any((ScreenshotDocument d) => d.EnvironmentId == environment.Environment.EnvironmentId),
				Timelines = (from e in timelines.OrderBy((Timeline e) => GetTimelineTypeOrder(e.Schema.Type.Name))
					select new TimelineDetailsViewModel
					{
						TimelineKey = e.TimelineKey,
						TimelineTypeName = e.Schema.Type.Name,
						TimelineTypeDisplayName = GetTimelineTypeName(e),
						IsPrivate = e.IsTimelinePrivate()
					}).ToArray()
			};
		}
		Dictionary<int, EnvironmentDetailsViewModel> GetProductivityEnvironmentsByUserIds()
		{
			// One entry per user owning Application or Document change-log timelines. Its key
			// joins those keys, e.g. keys k1 and k2 give "productivity;k1,k2". EnvironmentId stays
			// null, which GetEnvironmentOrder ranks as 2.
			return (from a in teamUserTimelines.Where((CommonReportTimeline a) => a.SchemaName.IsAnyOf(ChangeLogSchemas.Application.Type.Name, ChangeLogSchemas.Document.Type.Name))
				group a by a.Owner.UserId).ToDictionary((IGrouping<int, CommonReportTimeline> a) => a.Key, ((IGrouping<int, CommonReportTimeline> a) => new EnvironmentDetailsViewModel
			{
				DeviceName = "Productivity",
				EnvironmentType = "Productivity",
				IsVisible = IsVisibleDevice(),
				Timelines = new TimelineDetailsViewModel[1]
				{
					new TimelineDetailsViewModel
					{
						TimelineKey = "productivity;" + string.Join(",", a.Select((CommonReportTimeline d) => d.TimelineKey)),
						TimelineTypeName = "Productivity",
						TimelineTypeDisplayName = "Productivity"
					}
				}
			}));
		}
		bool IsVisibleDevice(string environmentId = null)
		{
			// Only a saved, non-null visibility can hide an environment; the server device, the
			// productivity entry (no id) and unsaved environments are always visible.
			if (environmentId != null && environmentId != deviceInfo.EnvironmentId && environmentSettingsById != null && environmentSettingsById.TryGetValue(environmentId, out (int, string) value))
			{
				string visibility = value.Item2;
				if (visibility != null)
				{
					return visibility == EnvironmentVisibility.Visible;
				}
			}
			return true;
		}
		// Ranks the server 1 and the productivity entry 2; a saved entry at index 0 gets 3, and
		// unsaved ones get int.MaxValue. When userDefinedOrder is false, environmentSettingsById
		// is null, so every other device falls back to the name order.
		int GetEnvironmentOrder(EnvironmentDetailsViewModel environment)
		{
			if (environment.EnvironmentId == deviceInfo.EnvironmentId)
			{
				return 1;
			}
			if (environment.EnvironmentId == null)
			{
				return 2;
			}
			if (environmentSettingsById != null && environmentSettingsById.TryGetValue(environment.EnvironmentId, out (int, string) value))
			{
				int index = value.Item1;
				return 3 + index;
			}
			return int.MaxValue;
		}
	}

	/// <summary>
	/// Mutates the given view models in place, as FilterOutArchivedUsersWithNoData replaces their
	/// arrays; an empty input is returned unchanged.
	/// </summary>
	public async Task<UserDetailsViewModel[]> FilterOutArchivedUsersWithNoDataAsync(UserDetailsViewModel[] userViewModels, DateOnly date, CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!userViewModels.Any())
		{
			return userViewModels;
		}
		// Includes the composite productivity keys too; they do not match real timeline keys, so
		// they are never removed.
		HashSet<string> observedTimelineKeys = userViewModels.SelectMany((UserDetailsViewModel a) => a.Environments).SelectMany((EnvironmentDetailsViewModel a) => a.Timelines).Select((TimelineDetailsViewModel a) => a.TimelineKey)
			.ToHashSet();
		HashSet<string> archivedTimelineKeysWithNoData = await (from a in GetArchivedTimelinesWithNoDataAsync(observedTimelineKeys, date, cancellationToken)
			select a.TimelineKey).ToHashSetAsync(cancellationToken: cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		return FilterOutArchivedUsersWithNoData(userViewModels, archivedTimelineKeysWithNoData);
	}

	/// <summary>
	/// Yields archived users' timelines from the given keys whose first-to-last activity dates,
	/// shifted by the day start setting, do not include date. It stops early when there are no
	/// keys, no archived users or no matching timelines.
	/// </summary>
	private async IAsyncEnumerable<Timeline> GetArchivedTimelinesWithNoDataAsync(IReadOnlySet<string> timelineKeys, DateOnly date, [EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
	{
		if (!timelineKeys.Any())
		{
			yield break;
		}
		// Shifting makes a day follow the configured day start, so activity just after midnight
		// can belong to the previous day.
		DayStartShift dayStartShift = _appSettings.GetSnapshot().GetDayStartShift();
		Dictionary<int, ServerUser> archivedUserByUserId = (from a in await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false)
			where a.ActiveStatus == ActiveStatus.Archived
			select a).ToDictionary((ServerUser a) => a.UserId);
		if (!archivedUserByUserId.Any())
		{
			yield break;
		}
		Timeline[] timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// Keyed by PublishKey because activity summaries identify timelines that way; duplicate
		// publish keys would throw.
		Dictionary<string, Timeline> archivedUsersTimelineByPublishKey = (from a in timelines
			where archivedUserByUserId.ContainsKey(a.OwnerId) && timelineKeys.Contains(a.TimelineKey)
			select a).ToDictionary((Timeline a) => a.PublishKey);
		if (!archivedUsersTimelineByPublishKey.Any())
		{
			yield break;
		}
		// Keeps a timeline when date is before the first activity's shifted start date or after
		// the last activity's shifted end date.
		IAsyncEnumerable<Timeline> asyncEnumerable = from a in _activityReportDatabase.GetTimelineActivitySummaries(archivedUsersTimelineByPublishKey.Keys.ToArray(), cancellationToken)
			where date < a.FirstActivityStartTime.ShiftedStartDate(dayStartShift) || date > a.LastActivityEndTime.ShiftedEndDate(dayStartShift)
			select archivedUsersTimelineByPublishKey[a.TimelinePublishKey];
		await foreach (Timeline timeline in asyncEnumerable.ConfigureAwait(continueOnCapturedContext: false))
		{
			yield return timeline;
		}
	}

	/// <summary>
	/// Returns the same array when nothing is removed. Otherwise it rewrites each affected
	/// environment's Timelines and user's Environments, and builds a new array only if whole users
	/// drop out.
	/// </summary>
	private UserDetailsViewModel[] FilterOutArchivedUsersWithNoData(UserDetailsViewModel[] users, IReadOnlySet<string> archivedTimelineKeysWithNoData)
	{
		if (!archivedTimelineKeysWithNoData.Any())
		{
			return users;
		}
		HashSet<UserDetailsViewModel> usersToRemove = null;
		foreach (UserDetailsViewModel user in users)
		{
			HashSet<EnvironmentDetailsViewModel> environmentsToRemove = null;
			EnvironmentDetailsViewModel[] environments = user.Environments;
			foreach (EnvironmentDetailsViewModel environment in environments)
			{
				// Environments holding none of the removed keys are left as they are.
				if (!environment.Timelines.Any((TimelineDetailsViewModel d) => archivedTimelineKeysWithNoData.Contains(d.TimelineKey)))
				{
					continue;
				}
				environment.Timelines = (from i in environment.Timelines
					where !archivedTimelineKeysWithNoData.Contains(i.TimelineKey)
					select i).ToArray();
				// An environment emptied by the filter is marked for removal from its user.
				if (!environment.Timelines.Any())
				{
					(environmentsToRemove ??= new HashSet<EnvironmentDetailsViewModel>()).Add(environment);
				}
			}
			if (environmentsToRemove == null)
			{
				continue;
			}
			user.Environments = (from u in user.Environments
				where !environmentsToRemove.Contains(u)
				select u).ToArray();
			// A user with no environments left is removed from the result.
			if (!user.Environments.Any())
			{
				(usersToRemove ??= new HashSet<UserDetailsViewModel>()).Add(user);
			}
		}
		if (usersToRemove != null)
		{
			users = (from a in users
				where !usersToRemove.Contains(a)
				select a).ToArray();
		}
		return users;
	}

	/// <summary>
	/// Uses a fresh settings snapshot each call.
	/// </summary>
	public Task<bool> IsProductivityDefinedAsync(CancellationToken cancellationToken)
	{
		return IsProductivityDefinedAsync(_appSettings.GetSnapshot(), cancellationToken);
	}

	private async Task<bool> IsProductivityDefinedAsync(IGlobalAppSettingsSnapshot snapshot, CancellationToken cancellationToken)
	{
		// With custom categories enabled, productivity is never offered. Otherwise the default
		// categories are queried one at a time, returning true at the first that has any group.
		if (snapshot.GetGeneralCustomCategoriesEnabled())
		{
			return false;
		}
		DefaultCategory[] defaultCategories = DefaultCategories.Get();
		int i = 0;
		while (i < defaultCategories.Length)
		{
			DefaultCategory defaultCategory = defaultCategories[i];
			if (!(await _categoryDatabase.GetCategoryGroupsAsync(defaultCategory.Name, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)).Any())
			{
				i++;
				continue;
			}
			return true;
		}
		return false;
	}

	public static string GetTimelineTypeName(Timeline timeline)
	{
		// Falls back to the raw schema type name when no display name is registered.
		return ChangeLogSchemas.GetDisplayName(timeline.Schema.Type.Name) ?? timeline.Schema.Type.Name;
	}

	public string GetDeviceName(Timeline timeline, DeviceInfo deviceInfo, Func<string, TimelineEnvironment> getTimelineEnvironment)
	{
		// The environment lookup runs only when the timeline has an environment id; otherwise null
		// is passed to GetDeviceDisplayName.
		return GetDeviceName(timeline, deviceInfo, () => timeline.GetDeviceDisplayName((timeline.EnvironmentId == null) ? null : getTimelineEnvironment(timeline.EnvironmentId)));
	}

	public string GetDeviceSystemName(Timeline timeline, DeviceInfo deviceInfo, Func<string, TimelineEnvironment> getTimelineEnvironment)
	{
		return GetDeviceName(timeline, deviceInfo, delegate
		{
			string result;
			if (timeline.EnvironmentId == null)
			{
				result = null;
			}
			else
			{
				TimelineEnvironment timelineEnvironment = getTimelineEnvironment(timeline.EnvironmentId);
				// getTimelineEnvironment must return an environment for any non-null id, as its
				// result is dereferenced directly.
				result = timelineEnvironment.Environment.DeviceSystemName;
			}
			return result;
		});
	}

	public string GetDeviceName(Timeline timeline, DeviceInfo deviceInfo, Func<string> getDeviceName)
	{
		return GetDeviceName(timeline.EnvironmentId, deviceInfo.EnvironmentId, getDeviceName);
	}

	public string GetDeviceName(string timelineEnvironmentId, string deviceEnvironmentId, Func<string> getDeviceName)
	{
		// Two null ids also count as a match. A match produces, for example, "Laptop (Server)"
		// using the translated word; a missing translation key leaves empty parentheses.
		if (timelineEnvironmentId == deviceEnvironmentId)
		{
			return getDeviceName() + " (" + _translation.Mapper.GetValueOrDefault("administration.deployment.server") + ")";
		}
		return getDeviceName();
	}

	public static int GetTimelineTypeOrder(string timelineType)
	{
		// Unknown types get 10, so they sort after the four known ones; OrderBy is stable, so they
		// keep their relative order.
		return timelineType switch
		{
			"ManicTime/Tags" => 0, 
			"ManicTime/ComputerUsage" => 1, 
			"ManicTime/Applications" => 2, 
			"ManicTime/Documents" => 3, 
			_ => 10, 
		};
	}

	/// <summary>
	/// Sorted by start time, each activity takes the row the calculator reports as first empty at
	/// its start. That row is then recorded as occupied up to the activity's end, so overlapping
	/// activities land on different rows.
	/// </summary>
	public static void AssignActivityRows(TimelineDetailsActivityViewModel[] activities)
	{
		ActivityRowCalculator activityRowCalculator = new ActivityRowCalculator();
		foreach (TimelineDetailsActivityViewModel activity in activities.OrderBy((TimelineDetailsActivityViewModel a) => a.StartTime))
		{
			int firstEmptyRow = activityRowCalculator.GetFirstEmptyRow(activity.StartTime);
			activity.Row = firstEmptyRow;
			activityRowCalculator.Add(firstEmptyRow, activity.EndTime);
		}
	}

	public static string GetTagName(IEnumerable<ReportGroup> groups)
	{
		// The display name is built from all group keys together.
		return TagUtil.GetDisplayName(groups.Select((ReportGroup a) => a.Key));
	}

	public static bool IsTagBillable(IEnumerable<ReportGroup> groups)
	{
		// True if any group's key equals the billable label.
		return groups.Any((ReportGroup a) => a.Key.Equals(TagLabels.Billable));
	}
}
