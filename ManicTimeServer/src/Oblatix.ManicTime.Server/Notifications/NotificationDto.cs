/*
 * Mutable document form of a Notification, used by the document store. CreateNotification and
 * Create convert in each direction, and the Timestamp is held as a string that is parsed into a
 * RandomSequence and formatted back.
 */
using System.Collections.ObjectModel;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Notifications;

public class NotificationDto
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string Key { get; set; }
    public string Type { get; set; }
    public string ContentTranslationKey { get; set; }
    public string Url { get; set; }
    public bool IsNew { get; set; }
    public ReadOnlyDictionary<string, string> TranslationValues { get; set; }
    public DateTime CreatedUtcTime { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    public string Timestamp { get; set; }

    public Notification CreateNotification()
    {
        return new Notification(Id, UserId, Key, Type, ContentTranslationKey, Url, IsNew, TranslationValues,
            CreatedUtcTime, UpdatedUtcTime, RandomSequence.Parse(Timestamp));
    }

    public static NotificationDto Create(Notification notification)
    {
        // A null notification gives a null DTO.
        if (notification == null!) return null!;

        // A notification with no Timestamp keeps a null Timestamp here, which SaveAsync treats as
        // a new document.
        return new NotificationDto
        {
            Id = notification.Id,
            UserId = notification.UserId,
            Key = notification.Key,
            Type = notification.Type,
            ContentTranslationKey = notification.ContentTranslationKey,
            Url = notification.Url,
            IsNew = notification.IsNew,
            TranslationValues = notification.TranslationValues,
            CreatedUtcTime = notification.CreatedUtcTime,
            UpdatedUtcTime = notification.UpdatedUtcTime,
            Timestamp = notification.Timestamp?.Format()
        };
    }
}
