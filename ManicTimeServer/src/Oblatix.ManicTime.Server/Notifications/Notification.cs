using System.Collections.ObjectModel;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Notifications;

/// <summary>A notification shown to one user; <see cref="Key"/> names what it is about, so that it is made once.</summary>
public record Notification(
	int Id,
	int UserId,
	string Key,
	string Type,
	string ContentTranslationKey,
	string Url,
	bool IsNew,
	ReadOnlyDictionary<string, string> TranslationValues,
	DateTime CreatedUtcTime,
	DateTime UpdatedUtcTime,
	RandomSequence? Timestamp)
{
	/// <summary>
	/// Id 0 and a null Timestamp mark it as never stored, so NotificationDatabase.SaveAsync inserts
	/// it instead of updating.
	/// </summary>
	public static Notification CreateNew(int userId, string key, string type, string contentTranslationKey, string url, ReadOnlyDictionary<string, string> translationValues)
	{
		var now = Clock.DateTimeUtcNow();
		return new Notification(0, userId, key, type, contentTranslationKey, url, true, translationValues, now, now, null);
	}

	/// <summary>The notification with new content, shown as new again.</summary>
	public Notification Update(string type, string contentTranslationKey, string url, ReadOnlyDictionary<string, string> translationValues)
	{
		// Id, UserId, Key, CreatedUtcTime and Timestamp stay, so saving updates the same stored
		// document.
		return this with { Type = type, ContentTranslationKey = contentTranslationKey, Url = url, TranslationValues = translationValues, IsNew = true, UpdatedUtcTime = Clock.DateTimeUtcNow() };
	}
}
