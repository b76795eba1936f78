/*
 * Describes a notification to be created, either for one user or for the whole system. The two
 * factory methods keep the fields consistent: a user notification has a UserId and IsSystem false,
 * while a system one has no UserId and IsSystem true.
 */
using System.Collections.ObjectModel;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Notifications;

public record CreateNotification(
    int? UserId,
    bool IsSystem,
    string Key,
    string Type,
    string Url,
    string ContentTranslationKey,
    ReadOnlyDictionary<string, string> TranslationValues)
{
    public static CreateNotification User(
        int userId,
        string key,
        string type,
        string url,
        string contentTranslationKey,
        ReadOnlyDictionary<string, string> translationValues)
    {
        return new CreateNotification(
            UserId: userId,
            IsSystem: false,
            Key: key,
            Type: type,
            Url: url,
            ContentTranslationKey: contentTranslationKey,
            TranslationValues: translationValues);
    }

    public static CreateNotification System(
        string key,
        string type,
        string url,
        string contentTranslationKey,
        ReadOnlyDictionary<string, string> translationValues)
    {
        // Since UserId is an int?, default here is null rather than zero, so a system notification
        // never carries a user.
        return new CreateNotification(
            UserId: default,
            IsSystem: true,
            Key: key,
            Type: type,
            Url: url,
            ContentTranslationKey: contentTranslationKey,
            TranslationValues: translationValues);
    }
}
