/*
 * Builds the web UI's form of a stored notification. The content key is looked up in the given
 * translation, and the key itself is used when no entry exists. The other fields are copied
 * unchanged.
 */
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Notifications;

/// <summary>A notification as the web UI shows it: its text in the user's language, with the notification's values put in.</summary>
public class NotificationViewModel
{
	public int Id { get; init; }

	public string Type { get; init; } = null!;

	public string Content { get; init; } = null!;

	public string Url { get; init; } = null!;

	public bool IsNew { get; init; }

	public DateTime CreatedUtcTime { get; init; }

	public DateTime UpdatedUtcTime { get; init; }

	public static NotificationViewModel Create(Notification notification, Translation translation)
	{
		var content = translation.Mapper.GetValueOrDefault(notification.ContentTranslationKey) ?? notification.ContentTranslationKey;
		// Placeholders are replaced in the order the values list them, so a value that itself
		// contains a later placeholder gets replaced too. With no values, the translated text
		// stays as it is.
		foreach (var (placeholder, value) in notification.TranslationValues ?? new(new Dictionary<string, string>()))
		{
			content = content.Replace(placeholder, value);
		}

		return new NotificationViewModel
		{
			Id = notification.Id,
			Type = notification.Type,
			Content = content,
			Url = notification.Url,
			IsNew = notification.IsNew,
			CreatedUtcTime = notification.CreatedUtcTime,
			UpdatedUtcTime = notification.UpdatedUtcTime
		};
	}
}
