/*
 * Builds Timeline predicates from two optional limits: the timelines the caller is authorized for
 * an operation, and the timelines owned by a set of team members. CreateTimelineFilterAsync
 * resolves both limits through the timeline service, the authorization helper and the team
 * database, then passes them to CreateTimelineFilter. For each limit, null means no limit and an
 * empty set lets nothing pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries
{
    public class TimelineFilterFactory
    {
        readonly TeamDatabase _teamDatabase;
        readonly ITimelineService _timelineService;
        readonly TimelineServiceHelper _timelineServiceHelper;

        public TimelineFilterFactory(TeamDatabase teamDatabase, ITimelineService timelineService, TimelineServiceHelper timelineServiceHelper)
        {
            _teamDatabase = teamDatabase;
            _timelineService = timelineService;
            _timelineServiceHelper = timelineServiceHelper;
        }

        /// <summary>
        /// A null operation skips the authorization check; the default checks ViewTimelines.
        /// </summary>
        public async Task<Func<Timeline, bool>> CreateTimelineFilterAsync(
            Operation? operation = Operation.ViewTimelines,
            int? teamId = null,
            IReadOnlySet<TeamMember>? teamMembers = null,
            CancellationToken cancellationToken = default)
        {
            IReadOnlySet<string>? filterTimelineKeys = null;
            if (operation != null)
            {
                var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
                var allowedTimelines = await _timelineServiceHelper.GetAuthorizedTimelinesAsync(timelines, operation.Value, cancellationToken).ConfigureAwait(false);
                // With no authorized timelines, the result is the filter that rejects all, before
                // any team lookup.
                if (!allowedTimelines.Any())
                {
                    return NoTimelinesFilter;
                }
                filterTimelineKeys = allowedTimelines.Select(timeline => timeline.TimelineKey).ToHashSet();
            }

            IReadOnlySet<TeamMember>? filterTeamMembers;
            // True when teamMembers is null or non-empty; an empty teamMembers with a teamId goes
            // to the next branch and, being empty, later blocks every timeline.
            if (teamId != null && teamMembers?.Any() != false)
            {
                var team = await _teamDatabase.GetAsync(teamId.Value, cancellationToken).ConfigureAwait(false);
                // An unknown team gives the empty set, so the filter rejects all. Otherwise the
                // team's members are used, narrowed to the given members when any are given.
                filterTeamMembers = team != null ? (teamMembers == null ? team.Members.ToHashSet() : CreateTeamMemberIntersection(team.Members, teamMembers).ToHashSet()) : NoTeamMembers;
            }
            else if (teamMembers != null)
            {
                filterTeamMembers = teamMembers;
            }
            else
            {
                filterTeamMembers = null;
            }

            return CreateTimelineFilter(filterTeamMembers, filterTimelineKeys);
        }

        /// <summary>
        /// For each member of first, finds the first member of second where either one Includes the
        /// other's user and environment. The result keeps first's member when it has an
        /// EnvironmentId, else the matching member from second.
        /// </summary>
        static IEnumerable<TeamMember> CreateTeamMemberIntersection(IReadOnlyCollection<TeamMember> first, IReadOnlyCollection<TeamMember> second)
        {
            return first.Select(teamMember => new
                {
                    teamMember,
                    secondMatch = second.FirstOrDefault(candidate =>
                        candidate.Includes(teamMember.UserId, teamMember.EnvironmentId) ||
                        teamMember.Includes(candidate.UserId, candidate.EnvironmentId))
                })
                .Where(pair => pair.secondMatch != null)
                .Select(pair => pair.teamMember.EnvironmentId != null ? pair.teamMember : pair.secondMatch)!;
        }

        public static readonly Func<Timeline, bool> AllTimelinesFilter = _ => true;
        public static readonly Func<Timeline, bool> NoTimelinesFilter = _ => false;
        static readonly IReadOnlySet<TeamMember> NoTeamMembers = new HashSet<TeamMember>();

        public static Func<Timeline, bool> CreateTimelineFilter(IReadOnlySet<TeamMember>? teamMembers, IReadOnlySet<string>? timelineKeys)
        {
            if (teamMembers == null && timelineKeys == null)
            {
                return AllTimelinesFilter;
            }

            // An empty set for either limit means nothing can match, so the constant rejecting
            // filter is returned.
            if (teamMembers?.Any() == false || timelineKeys?.Any() == false)
            {
                return NoTimelinesFilter;
            }

            // A timeline passes only when both limits that are set accept it.
            return timeline => (teamMembers == null || teamMembers.Any(member => member.Includes(timeline.OwnerId, timeline.EnvironmentId))) && (timelineKeys == null || timelineKeys.Contains(timeline.TimelineKey));
        }
    }
}
