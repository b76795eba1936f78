/*
 * Builds a work-summary report over a date range, grouped by device, person, team or everyone.
 * Per-day summaries are read once per user and environment, filtered by day of week, and then
 * shaped two ways. One shape keeps one entry per user-environment day. The other merges each
 * user's environments into one entry per user and date. The requested grouping picks one of these
 * shapes, labels the groups from the user, environment or team stores, and buckets each group's
 * entries by date.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork
{
    public class GroupDayWorkSummaryReport
    {
        private readonly DayWorkSummaryReader _dayWorkSummaryReader;
        private readonly TeamDatabase _teamDatabase;
        private readonly IUserDatabase _userDatabase;
        private readonly TimelinesViewHelper _timelinesViewHelper;
        private readonly GlobalAppSettings _appSettings;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public GroupDayWorkSummaryReport(
            DayWorkSummaryReader dayWorkSummaryReader,
            TeamDatabase teamDatabase,
            IUserDatabase userDatabase,
            TimelinesViewHelper timelinesViewHelper,
            GlobalAppSettings appSettings,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _dayWorkSummaryReader = dayWorkSummaryReader;
            _teamDatabase = teamDatabase;
            _userDatabase = userDatabase;
            _timelinesViewHelper = timelinesViewHelper;
            _appSettings = appSettings;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        /// <summary>
        /// Returns group → date → summaries; a date bucket holds several entries when several users
        /// or devices worked that day.
        /// </summary>
        public async Task<Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>> GetAsync(GroupDayWorkSummaryQuery query, CancellationToken cancellationToken = default)
        {
            // With the no-timelines filter nothing is read and an empty result is returned.
            if (query.TimelineFilter == TimelineFilterFactory.NoTimelinesFilter)
            {
                return new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>();
            }

            // The reader is asked to group by user and environment; the caller's timeline filter
            // replaces the factory's default filter.
            var queryWorkSummaries = DayWorkSummaryQuery.GroupByUserEnvironment(query.From, query.To, false) with
            {
                Filter = query.TimelineFilter
            };

            var summariesByUserEnvironment = await _dayWorkSummaryReader.GetAsync(queryWorkSummaries, cancellationToken).ConfigureAwait(false);

            var appSettingsSnapshot = _appSettings.GetSnapshot();

            var dayStartShift = appSettingsSnapshot.GetDayStartShift();
            // True unless active time comes from average start/end time; the value is passed to
            // the merge of a user's environments.
            var workTimeEqualsActiveTime = appSettingsSnapshot.GetWorkTimeActiveTime().Source != Settings.ActiveTimeSource.AverageStartEndTime;

            // A null day list keeps every day; otherwise a summary is kept only if its date falls
            // on a listed weekday.
            Func<DayWorkSummary, bool> dayOfWeekFilter = query.DaysOfWeek == null
                ? _ => true
                : (a) => query.DaysOfWeek.Contains(a.Date.DayOfWeek);

            // Device-level shape: one converted summary per kept day, under each user-environment
            // key.
            var groupSummariesByUserEnvironment = summariesByUserEnvironment.ToDictionary(
                a => a.Key,
                a => a.Value
                    .Where(dayOfWeekFilter)
                    .Select(GroupDayWorkSummary.Create).ToArray());

            // Person-level shape: a user's summaries from all environments that share a date are
            // merged into one. For example, laptop and desktop entries for one user on one Monday
            // become a single Monday entry.
            var groupSummariesByUser = summariesByUserEnvironment
                .SelectMany(a => a.Value
                    .Where(dayOfWeekFilter),
                    (a, c) => new { a.Key.UserId, Summary = c })
                .GroupBy(a => new { a.UserId, a.Summary.Date })
                .Select(a => new { a.Key.UserId, Summary = GroupDayWorkSummary.CreateMerged(a.Select(c => c.Summary), dayStartShift, workTimeEqualsActiveTime) })
                .GroupBy(a => a.UserId)
                .ToDictionary(a => a.Key, a => a.Select(c => c.Summary).ToArray());

            if (query.GroupBy == GroupByUnit.PersonDevice || query.GroupBy == GroupByUnit.Person)
            {
                // Display names are looked up by indexer, so a summary whose user is absent from
                // this dictionary raises KeyNotFoundException.
                var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.UserId);

                if (query.GroupBy == GroupByUnit.PersonDevice)
                {
                    var appEnvironment = appSettingsSnapshot.GetEnvironment();
                    var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.Environment.EnvironmentId);

                    return groupSummariesByUserEnvironment.ToDictionary(
                        kv =>
                        {
                            // Each device group gets an id and a name combined from user and
                            // environment; the device name comes from the helper, with the
                            // environment's display name supplied as a deferred lookup.
                            return new DayWorkSummaryGroup(
                                TimelineDevice.CreateId(kv.Key.UserId, kv.Key.EnvironmentId),
                                TimelineDevice.CreateName(
                                    _timelinesViewHelper.GetDeviceName(
                                        kv.Key.EnvironmentId,
                                        appEnvironment.EnvironmentId,
                                        () => environments[kv.Key.EnvironmentId].DeviceDisplayName),
                                    users[kv.Key.UserId].DisplayName));
                        },
                        a => a.Value.GroupBy(c => c.Date).ToDictionary(d => d.Key, e => e.ToArray()));
                }

                // Person groups use the user id as text and the user's display name.
                return groupSummariesByUser.ToDictionary(
                    a => new DayWorkSummaryGroup(a.Key.ToString(), users[a.Key].DisplayName),
                    a => a.Value.GroupBy(c => c.Date).ToDictionary(d => d.Key, e => e.ToArray()));
            }

            if (query.GroupBy == GroupByUnit.Team)
            {
                var teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.TeamId);
                // Only the keys of this member-to-teams map are used below, giving the distinct
                // team members.
                var teamMembers = teams.Values
                    .SelectMany(a => a.Members, (a, b) => (Team: a, TeamMember: b))
                    .GroupBy(a => a.TeamMember)
                    .ToDictionary(a => a.Key, a => a.Select(c => c.Team).ToArray());

                // A member without an environment gets the user's merged summaries, and a member
                // with one gets only that device's summaries. Members with no summaries are
                // dropped.
                var groupSummariesByTeamMember = teamMembers.Keys
                    .Select(a => new { TeamMember = a, GroupSummaries = a.EnvironmentId == null ? groupSummariesByUser.GetValueOrDefault(a.UserId) : groupSummariesByUserEnvironment.GetValueOrDefault(new UserEnvironment(a.UserId, a.EnvironmentId)) })
                    .Where(a => a.GroupSummaries != null)
                    .ToDictionary(a => a.TeamMember, a => a.GroupSummaries);

                // Each team gathers the summaries of all its members and buckets them by date. A
                // team with two members who both worked on one date gets an array of two for that
                // date. Teams without data still appear, with an empty date map.
                return teams.Values
                    .ToDictionary(
                        a => new DayWorkSummaryGroup(a.TeamId.ToString(), a.Name),
                        a => a.Members
                            .Select(c => groupSummariesByTeamMember.GetValueOrDefault(c))
                            .Where(d => d != null)
                            .SelectMany(e => e!)
                            .GroupBy(f => f.Date)
                            .ToDictionary(g => g.Key, i => i.ToArray()));
            }

            // A single group with a null id holds every user's merged summaries, one per user per
            // date.
            if (query.GroupBy == GroupByUnit.Global)
            {
                return new Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>
                {
                    {
                        new DayWorkSummaryGroup(null, "All"),
                        groupSummariesByUser.SelectMany(a => a.Value).GroupBy(a => a.Date).ToDictionary(a => a.Key, a => a.ToArray())
                    }
                };
            }

            // Any other grouping value is rejected.
            throw new ArgumentException($"Invalid group by: {query.GroupBy}");
        }
    }
}
