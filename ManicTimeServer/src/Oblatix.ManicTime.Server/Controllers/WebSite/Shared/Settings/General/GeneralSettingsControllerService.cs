/*
 * Computes the timeline-based flags that GeneralSettings needs and then constructs it. Timelines
 * visible to the current user are split by whether their environment id equals this server's own:
 * a user-owned timeline from another environment counts as a connected tracker, one from this
 * environment as the user's tags timeline. isAnyDataToShow is true when any visible timeline
 * exists, whoever owns it.
 */
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General
{
    public class GeneralSettingsControllerService
    {
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly GlobalAppSettings _appSettings;
        private readonly IMultitenancySettings _multitenancySettings;

        public GeneralSettingsControllerService(TimelineServiceHelper timelineServiceHelper,
            IMultitenancySettings multitenancySettings, GlobalAppSettings appSettings)
        {
            _timelineServiceHelper = timelineServiceHelper;
            _multitenancySettings = multitenancySettings;
            _appSettings = appSettings;
        }

        public async Task<GeneralSettings> CreateGeneralSettingsAsync(ServerUser user, CancellationToken cancellationToken)
        {
            var timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(cancellationToken);

            var environmentId = _appSettings.GetSnapshot().GetEnvironmentEnvironmentId();
            // Example: a single timeline owned by the user with a different environment id sets
            // isOwnTrackerConnected true, leaves isOwnTagsTimeline false and sets isAnyDataToShow
            // true.
            var isOwnTrackerConnected = timelines.Any(a => a.EnvironmentId != environmentId && a.OwnerId == user.UserId);
            var isOwnTagsTimeline = timelines.Any(a => a.EnvironmentId == environmentId && a.OwnerId == user.UserId);
            var isAnyDataToShow = timelines.Any();
            
            return new GeneralSettings(_appSettings, isOwnTrackerConnected, isOwnTagsTimeline, isAnyDataToShow, user, _multitenancySettings);
        }
    }
}
