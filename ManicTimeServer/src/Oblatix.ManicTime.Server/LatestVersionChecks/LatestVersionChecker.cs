/*
 * Looks up the newest server version from a web service and returns it as a Version, or null. The
 * URL is read from a fresh settings snapshot on every call, with trailing slashes removed. Without
 * a URL, the method logs that and returns null. Each query value is escaped. A failing status,
 * unreadable JSON, a network error or a timeout is logged and also gives null, so callers only
 * need to handle null.
 */
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.LatestVersionChecks;

/// <summary>
/// Asks the maker's version service at the setting "serviceUrls.latestVersionService" for the latest server version:
/// <c>GET {url}/latestVersion?application=S{this version}&amp;reportsServerInfo=..&amp;coreServerInfo=..</c> answers
/// <c>{ "version": "x.y.z" }</c>.
/// </summary>
public class LatestVersionChecker
{
	private const string UrlKey = "serviceUrls.latestVersionService";

	/// <summary>
	/// One static client serves every instance and call. Its one-minute timeout shows up as a
	/// TaskCanceledException, which the catch below handles.
	/// </summary>
	private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(1) };

	private readonly GlobalAppSettings _globalAppSettings;

	public LatestVersionChecker(GlobalAppSettings globalAppSettings)
	{
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>The latest version the service knows; null when no service is set or it can't be asked.</summary>
	public async Task<Version?> CheckForUpdateAsync(IActivityReportDatabase activityReportDatabase, ITimelineDatabase timelineDatabase,
		string? reportsServerInfo, string? coreServerInfo, CancellationToken cancellationToken)
	{
		using (Profiler.Task("LatestVersionChecker.CheckForUpdateAsync"))
		{
			var url = _globalAppSettings.GetSnapshot().Get<string?>(UrlKey)?.TrimEnd('/');
			if (string.IsNullOrEmpty(url))
			{
				ApplicationLog.WriteInfo($"No version service is set ({UrlKey}); the latest version was not checked.");
				return null;
			}

			try
			{
				var query = "application=" + Uri.EscapeDataString("S" + SystemInfo.Current.ApplicationVersionString)
				            + "&reportsServerInfo=" + Uri.EscapeDataString(reportsServerInfo ?? "")
				            + "&coreServerInfo=" + Uri.EscapeDataString(coreServerInfo ?? "");
				using var response = await HttpClient.GetAsync($"{url}/latestVersion?{query}", cancellationToken).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();
				var answer = JsonConvert.DeserializeObject<LatestVersionAnswer>(
					await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
				// A null answer, a missing field, or text that does not parse as a version, such
				// as "latest", gives null rather than an exception.
				return Version.TryParse(answer?.Version, out var version) ? version : null;
			}
			catch (Exception e) when (e is HttpRequestException or JsonException or TaskCanceledException)
			{
				ApplicationLog.WriteError(e);
				return null;
			}
		}
	}

	private class LatestVersionAnswer
	{
		public string? Version { get; set; }
	}
}
