using System.Globalization;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.WorkFreeDays;

/// <summary>
/// The work-free days (public holidays) the administrator saved, kept in the setting "workTime.workFreeDays" as
/// { "date": "yyyy-MM-dd", "name": ... } items: for the tenant with multitenancy on, otherwise for the whole server.
/// </summary>
public class WorkFreeDaysService
{
	public const string WorkFreeDayDateFormat = "yyyy-MM-dd";

	private const string WorkFreeDaysKey = "workTime.workFreeDays";

	private readonly GlobalAppSettings _globalAppSettings;
	private readonly IMultitenancySettings _multitenancySettings;

	public WorkFreeDaysService(GlobalAppSettings globalAppSettings, IMultitenancySettings multitenancySettings)
	{
		_globalAppSettings = globalAppSettings;
		_multitenancySettings = multitenancySettings;
	}

	/// <summary>The saved work-free days by date; none when none were ever saved.</summary>
	public Task<WorkFreeDay[]> GetAsync(CancellationToken cancellationToken)
	{
		// A list saved in a later scope replaces the earlier one whole, because arrays are not
		// merged. A stored date not in yyyy-MM-dd throws FormatException.
		var days = _globalAppSettings.GetSnapshot().Get<WorkFreeDayDateStringDto[]?>(WorkFreeDaysKey);
		return Task.FromResult((days ?? [])
			.Select(a => new WorkFreeDay(DateOnly.ParseExact(a.Date, WorkFreeDayDateFormat, CultureInfo.InvariantCulture), a.Name))
			.OrderBy(a => a.Date)
			.ToArray());
	}

	/// <summary>Replaces the saved work-free days; a day given twice is kept once.</summary>
	public async Task SaveAsync(WorkFreeDay[]? workFreeDays, CancellationToken cancellationToken)
	{
		// When a date is given twice, the first name wins. Days are stored sorted by date.
		var days = (workFreeDays ?? Array.Empty<WorkFreeDay>())
			.GroupBy(a => a.Date)
			.Select(a => a.First())
			.OrderBy(a => a.Date)
			.Select(a => new WorkFreeDayDateStringDto(a.Date.ToString(WorkFreeDayDateFormat, CultureInfo.InvariantCulture), a.Name))
			.ToArray();

		// With multitenancy on, this writes to the last of the current scopes. Otherwise it writes
		// to the global scope, so every tenant reads the same list.
		using var updater = _multitenancySettings.Enabled
			? await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
			: await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
		updater.Update(WorkFreeDaysKey, days);
		await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
	}
}
