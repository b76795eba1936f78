namespace Oblatix.ManicTime.Server.Modes;

/// <summary>
/// Helpers that read limits from a Mode; each depends only on its licence.
/// </summary>
public static class ModeHelper
{
	/// <summary>
	/// How many users (not archived) the mode allows at most: what the licence allows, and one user without a licence or
	/// with one that names no number (a trial), as the licence check has it (<c>license?.MaximumNumberOfUsers ?? 1</c>).
	/// </summary>
	public static int? GetLicenseUserLimitHard(Mode mode)
	{
		return mode.License?.MaximumNumberOfUsers ?? 1;
	}
}
