/*
 * Pairs a notification's state before and after a save. Either side may be null, but not both, and
 * Id reads the before-side id when present, otherwise the after-side id.
 */
using System;
using Oblatix.ManicTime.Server.Notifications;

namespace Oblatix.ManicTime.Shared.Invoicing
{
    public class NotificationSaved
    {
        public int Id => NotificationBeforeSave?.Id ?? NotificationAfterSave.Id;

        public Notification NotificationBeforeSave { get; }

        public Notification NotificationAfterSave { get; }

        public NotificationSaved(Notification notificationBeforeSave, Notification notificationAfterSave)
        {
            // Rejecting the case where both are null means Id always has a notification to read.
            if (notificationBeforeSave == null && notificationAfterSave == null)
            {
                throw new ArgumentNullException(nameof(notificationAfterSave));
            }
            NotificationBeforeSave = notificationBeforeSave;
            NotificationAfterSave = notificationAfterSave;
        }
    }
}
