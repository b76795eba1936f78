/*
 * Turns a request's user ids into team members and passes them, with the operation, team and
 * cancellation token, to the shared timeline filter factory, returning its timeline predicate.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Reporting.ReportQueries;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared
{
	public class ControllerTimelineFilterFactory
	{
		private readonly RequestStore _requestStore;
		private readonly TimelineFilterFactory _timelineFilterFactory;

		public ControllerTimelineFilterFactory(RequestStore requestStore, TimelineFilterFactory timelineFilterFactory)
		{
			_requestStore = requestStore;
			_timelineFilterFactory = timelineFilterFactory;
		}

		public async Task<Func<Timeline, bool>> CreateTimelineFilterAsync(Operation? operation = Operation.ViewTimelines, int? teamId = default, string[] userIds = default, CancellationToken cancellationToken = default)
		{
			// The id "0" stands for the user of the current request; a null or empty list passes a
			// null set rather than an empty one.
			var usersSet = userIds is null || !userIds.Any() ? default : userIds.Select(a => a == "0" ? new TeamMember(_requestStore.User.UserId) : TeamMember.Parse(a)).ToHashSet();
			return await _timelineFilterFactory.CreateTimelineFilterAsync(operation, teamId, usersSet, cancellationToken).ConfigureAwait(false);
		}
	}
}
