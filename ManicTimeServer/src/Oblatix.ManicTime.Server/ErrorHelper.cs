/*
 * Builds the error message for a failure on a timeline, adding the owner's display name, the
 * device display name and the schema type name when the timeline can be looked up. The lookup goes
 * to the timeline service first and then to the user database. Any exception there is logged and
 * turned into a null result, so the message falls back to the bare key plus the exception text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            var details = await GetTimelineDetailsAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // Null covers both a missing timeline and a failed lookup; the message then carries
            // only the key.
            if (details == null)
            {
                return $"Error on timeline {timelineKey}. {ex}";
            }

            return  $"Error on timeline {details.Item1}, {details.Item2}, {details.Item3}, {details.Item4}. {ex}";
        }

        private async Task<Tuple<string, string, string, string>> GetTimelineDetailsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
                if (timeline == null)
                {
                    return null;
                }
                // SingleOrDefault yields null when no user matches the owner id, and throws when
                // several do, which the catch below turns into a null result.
                var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false)).SingleOrDefault();
                return Tuple.Create(timelineKey, owner == null? "" : owner.DisplayName, timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
