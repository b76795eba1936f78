/*
 * Builds a per-user document key: the user id, a slash, then a base32 hash of the key.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Notifications;

public static class NotificationKey
{
    public static string Format(int? userId, string notificationKey)
    {
        // Uppercasing first makes keys that differ only in case hash the same.
        var prefix = HashHelper.GetHashAsBase32String(notificationKey.ToUpperInvariant());
        return $"{userId}/{prefix}";
    }
}
