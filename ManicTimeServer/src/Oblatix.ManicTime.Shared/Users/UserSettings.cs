namespace Oblatix.ManicTime.Shared.Users;

/// <summary>A user's settings as older servers kept them, one "UserSettings" document a user; now only read to move them to the user's settings scope.</summary>
public class UserSettings
{
	public int OwnerId { get; set; }

	public RandomSequence? Timestamp { get; set; }

	/// <summary>When the settings were moved to the user's settings scope; null until then.</summary>
	public DateTime? MigratedUtc { get; set; }

	/// <summary>
	/// Starts empty, not null.
	/// </summary>
	public TagKeyShortcut[] TagKeyShortcuts { get; set; } = Array.Empty<TagKeyShortcut>();
}
