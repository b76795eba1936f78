using Oblatix.ManicTime.Server.Data.Dao;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>Values of <see cref="ServerUser.ActiveStatus"/> as the reports name them.</summary>
public static class ActiveStatus
{
	/// <summary>
	/// Both constants equal ActiveStatuses.Archived, so callers can't tell them apart.
	/// </summary>
	public const int Archived = ActiveStatuses.Archived;

	/// <summary>Archived: kept for its data but no longer active.</summary>
	public const int NotActive = ActiveStatuses.Archived;
}
