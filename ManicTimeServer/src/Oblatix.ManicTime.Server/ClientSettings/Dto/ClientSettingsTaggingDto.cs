/*
 * Tagging options; EnsureApplicable drops the section when all are null, but a non-null
 * DefaultLabels array counts as set even when empty, since arrays are not searched.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>The "tagging" section of client settings.</summary>
public class ClientSettingsTaggingDto
{
	public bool? LoginRequired { get; set; }

	public int? ReminderInterval { get; set; }

	public bool? ShowNotesOnSummary { get; set; }

	public string[]? DefaultLabels { get; set; }

	public int? RecentTagsCount { get; set; }

	public bool? ShowNotesOnRecentTags { get; set; }

	public string? TagConflictStrategy { get; set; }

	public string? _overrideTagConflictStrategy { get; set; }
}
