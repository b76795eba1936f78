/*
 * Runs as a startup service that checks for a newer server version once at start and then every
 * day, unless "automaticVersionCheck.enabled" is false. Each check collects server info strings
 * from the report and timeline databases and asks LatestVersionChecker for the latest version.
 * When that version is newer than the running one, it creates one system notification for it. All
 * checks share a token linked to the startup token, and StopAsync cancels that token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.LatestVersionChecks
{
	public class LatestVersionCheckTimer : IStartupService
	{
		public bool Enabled { get; private set; }

		/// <summary>
		/// One day in milliseconds (86,400,000), as System.Timers.Timer expects.
		/// </summary>
		private readonly double _checkInterval = TimeSpan.FromDays(1).TotalMilliseconds;

		private readonly LatestVersionChecker _latestVersionChecker;
		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly IActivityReportDatabase _activityReportDatabase;
		private readonly ITimelineDatabase _timelineDatabase;
		private readonly NotificationService _notificationService;

		private CancellationTokenSource _cancellationTokenSource;
		private System.Timers.Timer _versionCheckTimer;

		public LatestVersionCheckTimer(LatestVersionChecker latestVersionChecker, IGlobalAppSettingsSnapshot appSettingsSnapshot, 
			IActivityReportDatabase activityReportDatabase, ITimelineDatabase timelineDatabase, NotificationService notificationService)
		{
			_latestVersionChecker = latestVersionChecker;
			_appSettingsSnapshot = appSettingsSnapshot;
			_activityReportDatabase = activityReportDatabase;
			_timelineDatabase = timelineDatabase;
			_notificationService = notificationService;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			// A missing setting reads as null, which means enabled.
			Enabled = _appSettingsSnapshot.Get<bool?>("automaticVersionCheck.enabled") ?? true;
			
			if (Enabled)
			{
				_cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
				
				_versionCheckTimer = new System.Timers.Timer(_checkInterval);
				_versionCheckTimer.Elapsed += VersionCheckTimer_Elapsed;
				_versionCheckTimer.Start();
				
				// The first check runs right away without being awaited, so startup continues
				// immediately.
				CheckForLatestVersionAsync(_cancellationTokenSource.Token).Forget();
			}
			else
			{
				ApplicationLog.WriteInfo("Automatic version check disabled.");
			}

			return Task.FromResult(StartupServiceStartResult.Continue);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			// Disposing the timer ends further ticks. Cancelling the linked source then ends
			// checks already in flight. Both are null-guarded for the disabled case.
			_versionCheckTimer?.Dispose();
			_cancellationTokenSource?.Cancel();
			_cancellationTokenSource?.Dispose();
			return Task.FromResult(true);
		}

		private void VersionCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Each tick starts an independent check on the same token without awaiting it.
			CheckForLatestVersionAsync(_cancellationTokenSource.Token).Forget();
		}

		private async Task CheckForLatestVersionAsync(CancellationToken cancellationToken)
		{
			var reportsServerInfo = await GetReportsServerInfoAsync(cancellationToken).ConfigureAwait(false);
			var coreServerInfo = await GetCoreServerInfoAsync(cancellationToken).ConfigureAwait(false);

			var latestVersion = await _latestVersionChecker.CheckForUpdateAsync(_activityReportDatabase, _timelineDatabase, reportsServerInfo, coreServerInfo, cancellationToken)
				.ConfigureAwait(false);

			await CreateNewVersionNotification(latestVersion, cancellationToken).ConfigureAwait(false);
		}

		private async Task<string> GetReportsServerInfoAsync(CancellationToken cancellationToken)
		{
			return await _activityReportDatabase.GetReportsServerInfoAsync(cancellationToken).ConfigureAwait(false);
		}

		private async Task<string> GetCoreServerInfoAsync(CancellationToken cancellationToken)
		{
			// Core info is sent only when core is enabled. Otherwise the checker receives null.
			if (!await _timelineDatabase.GetIsCoreEnabledAsync(cancellationToken).ConfigureAwait(false))
			{
				return null;
			}

			return await _timelineDatabase.GetCoreServerInfoAsync(cancellationToken).ConfigureAwait(false);
		}

		private async Task CreateNewVersionNotification(Version newVersion, CancellationToken cancellationToken)
		{
			// No update notifications are created under OpenIdConnect authentication.
			if (_appSettingsSnapshot.AuthenticationType() == "OpenIdConnect")
			{
				return;
			}
			
			// A null result, or a version that is the same as or older than the running one,
			// creates nothing.
			if (newVersion == null
			    || newVersion <= SystemInfo.Current.ApplicationVersion)
			{
				return;
			}
			
			// The key embeds the version, so each newer version is notified exactly once across
			// daily checks. For example, version 2.0 gives ManicTime/NewUpdateAvailable/2.0.
			string key = $"ManicTime/NewUpdateAvailable/{newVersion}";
			if (await _notificationService.NotificationExistsAsync(key, cancellationToken).ConfigureAwait(false))
			{
				return;
			}
			
			await _notificationService.CreateAsync(
				CreateNotification.System(key,
					"Info",
					"https://downloads.example/teams/download",
					"notifications.newVersionAvailable",
					new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
					{
						{ "[version]", $"{newVersion}" }
					})), cancellationToken).ConfigureAwait(false);
		}
	}
}
