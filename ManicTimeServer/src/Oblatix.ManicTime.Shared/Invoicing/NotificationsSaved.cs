/*
 * Wraps an array of before-and-after notification pairs as one value, storing the array reference
 * as given.
 */
namespace Oblatix.ManicTime.Shared.Invoicing
{
    public class NotificationsSaved
    {
        public NotificationSaved[] Notifications { get; }

        public NotificationsSaved(NotificationSaved[] notificationsSaved)
        {
            Notifications = notificationsSaved;
        }
    }
}
