/*
 * Represents a license key as a type plus a user name and password. It converts to and from the
 * "user:password" text form that the settings handler stores.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Oblatix.ManicTime.Shared.Licensing.Internal
{
    internal record LicenseKey(LicenseKeyType Type, string? UserName, string? Password)
    {
        public static readonly LicenseKey Empty = new(LicenseKeyType.None, null, null);

        /// <summary>
        /// These shadow the positional values with trimmed copies, and null stays null.
        /// </summary>
        public string? UserName { get; } = UserName?.Trim();

        public string? Password { get; } = Password?.Trim();

        public static LicenseKey Create(string userName, string password) => new(LicenseKeyType.UserAccount, userName, password);

        public string Stringify()
        {
            switch (Type)
            {
                case LicenseKeyType.None:
                    return string.Empty;
                // A user account with an empty user name or password falls through to default, so
                // ("u", "") yields "".
                case LicenseKeyType.UserAccount when !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password):
                    return $"{UserName}:{Password}";
                default:
                    return string.Empty;
            }
        }

        public static LicenseKey? Parse(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (value == "None")
                return new(LicenseKeyType.None, default, default);

            // Splits on every colon and takes the first two segments, so "u:p" yields user "u" and
            // password "p".
            var parts = value.Split(":", StringSplitOptions.None);

            return new(LicenseKeyType.UserAccount, parts[0], parts[1]);
        }
    }
}
