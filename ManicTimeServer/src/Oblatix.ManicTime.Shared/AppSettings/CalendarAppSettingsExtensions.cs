using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "calendar" settings of a user.</summary>
public static class CalendarAppSettingsExtensions
{
	private const string PinnedItemsKey = "calendar.pinnedItems";

	/// <summary>The pinned users in their order, null when none were pinned yet.</summary>
	public static PinnedItem[]? GetPinnedItems(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<PinnedItem[]?>(PinnedItemsKey);

	/// <summary>
	/// Replaces the whole list. An empty array stays stored as empty, which differs from never
	/// pinned (null).
	/// </summary>
	public static void SetPinnedItems(this IGlobalAppSettingsUpdater updater, PinnedItem[] value) =>
		updater.Update(PinnedItemsKey, value);
}
