/*
 * Serves the admin diagnostics API. It zips the log folder for download, reports report-processing
 * progress per timeline, resets report data, and lists or deletes stored screenshots. Every
 * mutating action, and the log download, first asks whether ModifyNotAllowed is authorized and, if
 * so, silently does nothing, before asserting EditSettings. The read-only progress and screenshot
 * endpoints only assert EditSettings. Progress results are turned into the two view models below,
 * which derive their error flags from whether an exception is present.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Diagnostics;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Diagnostics
{
	/// <summary>
	/// All actions share this route prefix, so for example GetLogs answers at
	/// ui-api/diagnostics/getLogs.
	/// </summary>
	[Route("ui-api/diagnostics")]
	public class DiagnosticsController : Controller
	{
		readonly ReportingDiagnostics _reportingDiagnostics;
		readonly ReportUpdateController _reportUpdateController;
		readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		readonly IAuthorizer _authorizer;
		readonly DiagnosticsReportGenerator _diagnosticsReportGenerator;
		readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
		readonly IUserDatabase _userDatabase;
		readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
		readonly TimelinesViewHelper _timelinesViewHelper;
		readonly GlobalAppSettings _globalAppSettings;

		public DiagnosticsController(ReportingDiagnostics reportingDiagnostics, ReportUpdateController reportUpdateController, IGlobalAppSettingsSnapshot appSettingsSnapshot, IAuthorizer authorizer, DiagnosticsReportGenerator diagnosticsReportGenerator, ScreenshotsDiagnosticsService screenshotsDiagnosticsService, IUserDatabase userDatabase, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelinesViewHelper timelinesViewHelper, GlobalAppSettings globalAppSettings)
		{
			_reportingDiagnostics = reportingDiagnostics;
			_reportUpdateController = reportUpdateController;
			_appSettingsSnapshot = appSettingsSnapshot;
			_authorizer = authorizer;
			_diagnosticsReportGenerator = diagnosticsReportGenerator;
			_screenshotsDiagnosticsService = screenshotsDiagnosticsService;
			_userDatabase = userDatabase;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
			_timelinesViewHelper = timelinesViewHelper;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Both attributes apply, so the caller must be authenticated and also satisfy the
		/// IsNotCloud policy.
		/// </summary>
		[Authorize(Policy = "IsNotCloud")]
		[Authorize]
		[HttpGet]
		[Route("getLogs")]
		public async Task<object> GetLogs(CancellationToken cancellationToken)
		{
			// This check must come before the assertion: when it holds, the action returns null
			// and no archive is built, rather than failing with an authorization error.
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
				return null;
			await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, cancellationToken);

			string folderName = _appSettingsSnapshot.LogsDir();

			// The generated report is written to the application log before the log folder is
			// enumerated.
			var report = await _diagnosticsReportGenerator.CreateReportAsync(cancellationToken);
			ApplicationLog.WriteInfo(new DiagnosticsReportLogEntry(report));

			// The stream is not disposed because it becomes the response body, and the whole
			// archive is held in memory.
			var memoryStream = new MemoryStream();
			// Package writes its zip directory when disposed, so the stream is only complete after
			// this using block ends.
			using (Package package = Package.Open(memoryStream, FileMode.CreateNew))
			{
				// The search is recursive, so files in subfolders are included with their
				// subfolder path.
				var filePaths = Directory.GetFiles(folderName, $"*", SearchOption.AllDirectories);

				foreach (string filePath in filePaths)
				{
					// Files whose names contain characters invalid for file names are skipped
					// rather than added as parts.
					if (Path.GetFileName(filePath).IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
						continue;

					// The log folder path is removed from the directory name. For example, with
					// folder C:\Logs, the file C:\Logs\Sub\a.txt gives \Sub/a.txt, and
					// C:\Logs\a.txt gives /a.txt. Replace removes every occurrence of the folder
					// text, not only the leading one.
					var relativePath = Path.GetDirectoryName(filePath).Replace(folderName, string.Empty) + "/" + Path.GetFileName(filePath);
					var uriPath = PackUriHelper.CreatePartUri(new System.Uri(relativePath, System.UriKind.Relative));
					// Every part is labelled text/plain regardless of its content. CreatePart
					// throws if a part with the same URI already exists.
					PackagePart packagePart = package.CreatePart(uriPath, "text/plain", CompressionOption.Normal);

					// Copy the file into the package part.
					using (var sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						// The source is opened with FileShare.ReadWrite, so log files still open
						// for writing by the logger can be copied.
						sourceStream.CopyTo(packagePart.GetStream());
					}
				}
			}

			// The stream must be rewound, otherwise the response would be read from the end and be
			// empty.
			memoryStream.Seek(0, SeekOrigin.Begin);
			Response.ContentType = "application/x-zip-compressed";
			Response.Headers.Add("Content-Disposition", "attachment; filename=Logs.zip");

			return memoryStream;
		}

		[Authorize]
		[HttpGet]
		[Route("getReportProgress")]
		public async Task<ReportProgressViewModel[]> GetReportProgress(CancellationToken cancellationToken)
		{
			// This is a read-only action, so there is no ModifyNotAllowed short-circuit.
			await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, cancellationToken);

			// The local environment id is passed to GetDeviceName together with each timeline's
			// environment id.
			var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();
			var allReportsProgress = await _reportingDiagnostics.GetReportProgressAsync(cancellationToken).ConfigureAwait(false);
			return allReportsProgress.Select(a =>
			{
				var reportName = a.ReportName;
				var progressPercentage = a.ProgressPercentage;
				var upToDate = a.UpToDate;
				var error = a.Exception;
				// If a report has no Timelines, this stays null; the view model then treats it as
				// having no timeline errors.
				var timelines = a.Timelines?.Select(reportProgress =>
				{
					return new TimelineProgressViewModel(
						reportProgress.Timeline.TimelineKey,
						reportProgress.Timeline.TimelinePublishKey,
						reportProgress.Timeline.Owner.UserId,
						reportProgress.Timeline.Owner.DisplayName,
						_timelinesViewHelper.GetDeviceName(reportProgress.Timeline.EnvironmentId, deviceInfo.EnvironmentId, () => reportProgress.Timeline.DeviceName),
						reportProgress.Timeline.EnvironmentId,
						reportProgress.Timeline.SchemaName,
						reportProgress.ProgressPercentage,
						reportProgress.Exception);
				})
					.OrderByDescending(r => r.HasError)
					.ThenByDescending(s => s.ProgressPercentage < 100)
					.ThenBy(u => $"{u.Owner}-{u.OwnerId}")
					.ThenBy(x => x.DeviceName + "-" + x.EnvironmentId)
					.ThenBy(y => y.SchemaName)
					.ThenByDescending(@as => @as.ProgressPercentage).ToArray();

				return new ReportProgressViewModel(reportName, progressPercentage, upToDate, error, timelines);
			}).ToArray();
		}

		[Authorize]
		[HttpPost]
		[Route("resetStatistics")]
		public async Task ResetStatistics(string reportName)
		{
			// CancellationToken.None is used throughout, so an aborted request does not cancel the
			// reset once it has started.
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
				return;
			await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, CancellationToken.None);
			// This deletes data for every timeline of the named report; ResetTimeline narrows it
			// to one publish key.
			await _reportUpdateController.DeleteAllReportsAsync(reportName, CancellationToken.None);
		}

		[Authorize]
		[HttpPost]
		[Route("resetTimeline")]
		public async Task ResetTimeline(string reportName, string timelinePublishKey)
		{
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
				return;
			await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, CancellationToken.None);
			await _reportUpdateController.DeleteReportAsync(reportName, timelinePublishKey, CancellationToken.None);
		}

		[Authorize]
		[HttpGet]
		[Route("getScreenshotsDiagnostics")]
		public async Task<ScreenshotsDiagnosticsViewModel[]> GetScreenshotsDiagnostics(CancellationToken cancellationToken)
		{
			await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, cancellationToken);

			var users = await _userDatabase.GetAllUsersAsync(cancellationToken);
			// ToDictionary throws if two environments share an EnvironmentId; the same holds for
			// users with the same UserId below.
			var timelineEnvironments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken)).ToDictionary(a => a.Environment.EnvironmentId);
			var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();
			// The device-name callback looks up the environment's system name only through the
			// fallback delegate. It returns an empty string instead of null when no name is found.
			return await _screenshotsDiagnosticsService.GetScreenshotsDiagnosticsAsync(
				null,
				environmentId => _timelinesViewHelper.GetDeviceName(environmentId, deviceInfo.EnvironmentId, () => timelineEnvironments.GetValueOrDefault(environmentId)?.Environment.DeviceSystemName) ?? "",
				users.ToDictionary(a => a.UserId),
				cancellationToken);
		}

		[Authorize]
		[HttpPost]
		[Route("deleteScreenshots")]
		public async Task DeleteScreenshots()
		{
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
				return;
			await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, CancellationToken.None);
			// This is the same guard sequence as ResetStatistics, and the deletion here is not
			// limited to a single folder.
			await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(CancellationToken.None);
		}

		[Authorize]
		[HttpPost]
		[Route("deleteScreenshotFolder")]
		public async Task DeleteScreenshotFolder(string userId, string environmentId, string storageId)
		{
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
				return;
			await _authorizer.AssertAuthorizationAsync(Operation.EditSettings, CancellationToken.None);
			// The user, environment and storage ids are passed on unchecked, so the service
			// decides how they select the folder.
			await _screenshotsDiagnosticsService.DeleteScreenshotFolderAsync(userId, environmentId, storageId, CancellationToken.None);
		}
	}

	/// <summary>
	/// Describes one report's progress for the UI. It keeps only the error message, while
	/// TimelineProgressViewModel keeps the exception object itself.
	/// </summary>
	public class ReportProgressViewModel
	{
		public string ReportName { get; private set; }

		public bool HasError { get; private set; }

		public bool HasTimelineError { get; private set; }

		public string Error { get; private set; }

		public int ProgressPercentage { get; private set; }

		public bool UpToDate { get; private set; }

		public TimelineProgressViewModel[] Timelines { get; private set; }

		public ReportProgressViewModel(string reportName, int progressPercentage, bool upToDate, System.Exception exception, TimelineProgressViewModel[] timelines)
		{
			ReportName = reportName;
			HasError = exception != null;
			// This is true only when at least one timeline failed. A null array gives false, so a
			// report can have HasError false while HasTimelineError is true.
			HasTimelineError = timelines != null && timelines.Any(a => a.HasError);
			// The conditional access leaves Error null whenever ExceptionInfo.Create returns null.
			Error = ExceptionInfo.Create(exception)?.Message;
			ProgressPercentage = progressPercentage;
			UpToDate = upToDate;
			Timelines = timelines;
		}
	}

	/// <summary>
	/// Describes one timeline's progress within a report. Its Owner, DeviceName, EnvironmentId,
	/// SchemaName and ProgressPercentage properties are the sort keys used in GetReportProgress.
	/// </summary>
	public class TimelineProgressViewModel
	{
		public string TimelineKey { get; private set; }

		public string PublishKey { get; private set; }

		public int OwnerId { get; private set; }

		public string Owner { get; private set; }

		public string DeviceName { get; private set; }

		public string SchemaName { get; private set; }

		public bool HasError { get; private set; }

		public System.Exception Error { get; private set; }

		public int ProgressPercentage { get; private set; }

		public string EnvironmentId { get; private set; }

		public TimelineProgressViewModel(string timelineKey, string publishKey, int ownerId, string owner, string deviceName, string environmentId, string schemaName, int progressPercentage, System.Exception exception)
		{
			TimelineKey = timelineKey;
			PublishKey = publishKey;
			OwnerId = ownerId;
			Owner = owner;
			DeviceName = deviceName;
			EnvironmentId = environmentId;
			SchemaName = schemaName;
			// HasError is derived rather than passed in, so it is true exactly when an exception
			// was supplied.
			HasError = exception != null;
			Error = exception;
			ProgressPercentage = progressPercentage;
		}
	}
}
