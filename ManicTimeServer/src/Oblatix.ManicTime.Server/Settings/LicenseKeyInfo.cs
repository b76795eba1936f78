namespace Oblatix.ManicTime.Server.Settings;

/// <summary>What a verified licence key grants: its number of users, the date free upgrades end, and whether it has expired.</summary>
public record LicenseKeyInfo(int? Quantity, DateOnly? FreeUpgradesToExpirationDate, bool IsExpired);
