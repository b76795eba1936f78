/*
 * Serves the signed-in user's notifications to the web UI and marks chosen ones as read, with
 * every call scoped to the user id held in the request store. Reading loads the user's
 * notifications and one translation, builds a view model per item and returns them newest first by
 * update time.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.TranslationServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Notifications
{
    [Authorize]
    [Route("ui-api/notifications")]
    public class NotificationsController : Controller
    {
        private readonly NotificationService _notificationService;
        private readonly TranslationCache _translationCache;
        private readonly RequestStore _requestStore;

        public NotificationsController(NotificationService notificationService, TranslationCache translationCache,
            RequestStore requestStore)
        {
            _notificationService = notificationService;
            _translationCache = translationCache;
            _requestStore = requestStore;
        }

        [HttpGet]
        [Route("")]
        public async Task<NotificationViewModel[]> Get(CancellationToken cancellationToken)
        {
            var notifications = await _notificationService.GetAllForUserAsync(_requestStore.User.UserId, cancellationToken).ConfigureAwait(false);
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
            // Sorting happens after mapping, so the order comes from the view model's
            // UpdatedUtcTime, whatever order the service returned.
            return notifications.Select(a => NotificationViewModel.Create(a, translation))
                .OrderByDescending(a => a.UpdatedUtcTime).ToArray();
        }

        [HttpPost]
        [Route("markAsRead")]
        public Task MarkAsRead([FromBody] MarkAsReadNotificationsResource resource, CancellationToken cancellationToken)
        {
            // Only the notification ids come from the request body; the user id is always taken
            // from the request store.
            return _notificationService.MarkAsReadForUser(_requestStore.User.UserId, resource.NotificationIds, cancellationToken);
        }
    }
}
