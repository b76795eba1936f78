namespace Oblatix.ManicTime.Server.Modes;

public static class ModeHelper
{
	/// <summary>
	/// How many users (not archived) the mode allows at most; null is no limit. Without a licence it is one user, as
	/// the licence check has it (<c>license?.MaximumNumberOfUsers ?? 1</c>).
	/// </summary>
	public static int? GetLicenseUserLimitHard(Mode mode)
	{
		return mode switch
		{
			Mode.NoLicense => 1,
			_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
		};
	}
}
