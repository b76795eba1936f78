/*
 * Fetches public holidays and the list of supported countries from an external web API and returns
 * them as sorted arrays. Both public methods go through GetAsync, which reads the base address
 * from the settings on every call, sends a GET with a client made by the factory, fails on any
 * non-success status and deserializes the JSON body with Json.NET. Holiday dates are parsed with
 * the same format the service uses for stored work-free days, so days from the API and saved days
 * have one date form. Each public call is timed as a profiler task.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.WorkFreeDays;

/// <summary>
/// The holiday web API at the setting "workFreeDays.apiUrl":
/// <c>GET {apiUrl}/api/v3/AvailableCountries</c> gives [{ "countryCode", "name" }],
/// <c>GET {apiUrl}/api/v3/PublicHolidays/{year}/{countryCode}</c> gives [{ "date": "yyyy-MM-dd", "localName", "name" }].
/// </summary>
public class WorkFreeDaysHttpClient
{
	/// <summary>
	/// Read afresh on each request, so a changed value applies to the next call.
	/// </summary>
	private const string ApiUrlKey = "workFreeDays.apiUrl";

	private readonly IHttpClientFactory _httpClientFactory;
	private readonly GlobalAppSettings _globalAppSettings;

	public WorkFreeDaysHttpClient(IHttpClientFactory httpClientFactory, GlobalAppSettings globalAppSettings)
	{
		_httpClientFactory = httpClientFactory;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>The public holidays of the country in the year, by date.</summary>
	public async Task<WorkFreeDay[]> GetApiWorkFreeDays(int year, string country, CancellationToken cancellationToken)
	{
		using (Profiler.Task("WorkFreeDaysHttpClient.GetApiWorkFreeDays"))
		{
			// The country code is escaped so a value with spaces or a slash stays one path
			// segment.
			var holidays = await GetAsync<ApiPublicHoliday[]>($"api/v3/PublicHolidays/{year}/{Uri.EscapeDataString(country)}", cancellationToken).ConfigureAwait(false);
			// ParseExact throws FormatException on any date not in yyyy-MM-dd form, and the whole
			// call then fails.
			return holidays
				.Select(a => new WorkFreeDay(DateOnly.ParseExact(a.Date, WorkFreeDaysService.WorkFreeDayDateFormat, System.Globalization.CultureInfo.InvariantCulture), a.Name))
				.OrderBy(a => a.Date)
				.ToArray();
		}
	}

	/// <summary>The countries the API has public holidays for, by name.</summary>
	public async Task<WorkFreeDaysCountry[]> GetCountries(CancellationToken cancellationToken)
	{
		using (Profiler.Task("WorkFreeDaysHttpClient.GetCountries"))
		{
			var countries = await GetAsync<WorkFreeDaysCountry[]>("api/v3/AvailableCountries", cancellationToken).ConfigureAwait(false);
			return countries.OrderBy(a => a.Name).ToArray();
		}
	}

	private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
	{
		var apiUrl = _globalAppSettings.GetSnapshot().Get<string?>(ApiUrlKey)?.TrimEnd('/');
		// A missing or empty base address fails here, before any request is sent.
		if (string.IsNullOrEmpty(apiUrl))
		{
			throw new InvalidOperationException($"No holiday web API is set ({ApiUrlKey}).");
		}

		using var client = _httpClientFactory.CreateClient();
		using var response = await client.GetAsync(apiUrl + "/" + path, cancellationToken).ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false))!;
	}

	/// <summary>
	/// Json.NET matches "date" and "name" to these properties without regard to case; other fields
	/// in the response, such as localName, are ignored.
	/// </summary>
	private class ApiPublicHoliday
	{
		public string Date { get; set; } = "";

		public string Name { get; set; } = "";
	}
}
