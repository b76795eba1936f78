/*
 * Serves the web UI's timeline view under ui-api/analytics/timelines: it lists user timelines for
 * a date, returns one timeline's activities for a day, lists, fetches and thumbnails screenshots,
 * and deletes screenshots or activities. Every action resolves the timeline and checks access
 * through the timeline helpers before it reads or changes data. Screenshot actions first check the
 * global screenshot setting. They then look up a screenshots document for the owner and
 * environment, and its StorageId addresses the capture files. A day window is the requested date
 * plus the configured day-start shift, and it lasts one day. The controller keeps no state of its
 * own beyond the injected services.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.Screenshots.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Image;
using Oblatix.ManicTime.Shared.Screenshots.Settings;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Events;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Helpers;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using Oblatix.ManicTime.Shared.Timelines.Schema;
using Oblatix.ManicTime.Shared.TimelineEntities;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines
{
    [Route("ui-api/analytics/timelines")]
    public class TimelinesController : Controller
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly IActivityReader _activityReader;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly TimelinesViewHelper _timelinesViewHelper;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ErrorHelper _errorHelper;
        /// <summary>
        /// Does all work on screenshot files: lookup by time or range, snapping, thumbnails,
        /// download streams and deletion.
        /// </summary>
        private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
        private readonly TimelineHandlerHelper _timelineHandlerHelper;
        private readonly IScreenshotUrlProvider _screenshotUrlProvider;
        /// <summary>
        /// Used only when the client sends a lastChange value, to get the report as of that change
        /// rather than the stored one.
        /// </summary>
        private readonly ReportService _reportService;
        /// <summary>
        /// Holds a document per owner and environment; its StorageId is what every capture-file
        /// call needs.
        /// </summary>
        private readonly ScreenshotsDatabase _screenshotsDatabase;
        /// <summary>
        /// Builds a CaptureFile from the parts parsed out of a screenshot file name.
        /// </summary>
        private readonly ScreenshotStorageService _screenshotStorageService;
        /// <summary>
        /// Maps a timeline's Source name to the external reader that supplies its activities.
        /// </summary>
        private readonly TimelineSourceRegistry _timelineSourceRegistry;
        private readonly TranslationCache _translationCache;
        private readonly ActivityService _activityService;
        /// <summary>
        /// Supplies the current user, whose id decides which access level the delete actions
        /// demand.
        /// </summary>
        private readonly RequestStore _requestStore;

        /// <summary>
        /// All dependencies come from dependency injection and are stored as given, with no null
        /// checks.
        /// </summary>
        public TimelinesController(
            GlobalAppSettings globalAppSettings,
            ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TimelineServiceHelper timelineServiceHelper,
            IActivityReader activityReader,
            IActivityReportDatabase activityReportDatabase,
            TimelinesViewHelper timelinesViewHelper,
            ErrorHelper errorHelper,
            ScreenshotCaptureFileService screenshotCaptureFileService,
            TimelineHandlerHelper timelineHandlerHelper,
            IScreenshotUrlProvider screenshotUrlProvider,
            ReportService reportService,
            ScreenshotsDatabase screenshotsDatabase,
            ScreenshotStorageService screenshotStorageService,
            TimelineSourceRegistry timelineSourceRegistry,
            TranslationCache translationCache,
            ActivityService activityService,
            RequestStore requestStore)
        {
            _globalAppSettings = globalAppSettings;
            _timelineServiceHelper = timelineServiceHelper;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineService = timelineService;
            _activityReader = activityReader;
            _activityReportDatabase = activityReportDatabase;
            _timelinesViewHelper = timelinesViewHelper;
            _errorHelper = errorHelper;
            _screenshotCaptureFileService = screenshotCaptureFileService;
            _timelineHandlerHelper = timelineHandlerHelper;
            _screenshotUrlProvider = screenshotUrlProvider;
            _reportService = reportService;
            _screenshotsDatabase = screenshotsDatabase;
            _screenshotStorageService = screenshotStorageService;
            _timelineSourceRegistry = timelineSourceRegistry;
            _translationCache = translationCache;
            _activityService = activityService;
            _requestStore = requestStore;
        }

        /// <summary>
        /// Returns the user environments for the requested types, team and users, hides archived
        /// users with no data on the date, and adds the day-start shift as a signed byte so the
        /// client can align days the same way the server does.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getTimelines")]
        public async Task<TimelinesResult> GetTimelines(string[] timelineTypes, int? teamId, string[] userIds, string date,
            CancellationToken cancellationToken)
        {
            // The translation is fetched only to pass the translated "ManicTime/Tags" value as the
            // server display name below.
            var translation = await _translationCache.GetTranslationAsync(false, cancellationToken: cancellationToken).ConfigureAwait(false);
            var userTimelines = await _timelinesViewHelper
                .GetUserEnvironmentsAsync(timelineTypes, teamId, userIds, false, serverDisplayName: translation.Mapper.GetValueOrDefault("ManicTime/Tags"), asAnotherUser: false, cancellationToken: cancellationToken).ConfigureAwait(false);

            // The date string is parsed with ToDate and narrowed to a DateOnly, so archived users
            // are judged by calendar day.
            var viewModel = new TimelinesResult()
            {
                Users = await _timelinesViewHelper.FilterOutArchivedUsersWithNoDataAsync(userTimelines, date.ToDate().ToDateOnly(), cancellationToken).ConfigureAwait(false),
                ShiftDayStart = (sbyte)_globalAppSettings.GetSnapshot().GetDayStartShift()
            };
            return viewModel;
        }

        /// <summary>
        /// Builds the activity view for one timeline and one shifted day. Native timelines read
        /// from the activity report, and timelines with a Source use an external reader. Both paths
        /// clip activity times to the window. Passing lastChange makes the read wait for a newer
        /// report.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getActivities")]
        public async Task<TimelineDetailsViewModel> GetActivities(string timelineKey, string date, string lastChange, int timezoneOffsetInSeconds,
            CancellationToken cancellationToken)
        {
            try
            {
                // The window starts at the requested day plus the day-start shift and lasts one
                // day; with a four-hour shift it runs from 04:00 on the day to 04:00 on the next.
                var startDate = date.ToDate();
                var fromTime = startDate.StartDateTime().Add(_globalAppSettings.GetSnapshot().GetDayStartShift());
                var toTime = fromTime.AddDays(1);
                // The client's UTC offset is used only by external source readers; report
                // activities are clipped without it.
                var timezoneOffset = TimeSpan.FromSeconds(timezoneOffsetInSeconds);
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);
                // A missing timeline throws NotFoundException, which the catch block below logs
                // before rethrowing.
                if (timeline == null)
                {
                    throw new NotFoundException("Timeline does not exist: " + timelineKey);
                }

                // Tag timelines are flagged so each activity view model is built in tag mode;
                // external source activities always get false.
                var isTagTimeline = timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name;

                // The environment is loaded only when the timeline has one; a null env is still
                // passed on to GetDeviceDisplayName.
                var env = timeline.EnvironmentId != null
                    ? await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken)
                    : null;

                // Read access is checked against owner, device name and environment before any
                // activity is loaded.
                var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(
                    timeline.OwnerId,
                    timeline.GetDeviceDisplayName(env),
                    timeline.EnvironmentId,
                    TimelineAccessType.Read, cancellationToken);

                if (!hasAccess)
                {
                    // Thrown instead of returned so the denial also goes through the logging catch
                    // block.
                    throw new SecurityException("Not allowed.");
                }

                ActivityReportActivity[] reportActivities;
                TimelineDetailsActivityViewModel[] activities;
                TimelineDetailsGroupViewModel[] groups;

                // A timeline without a Source keeps its data in the activity report database.
                if (timeline.Source == null)
                {
                    // With no lastChange the stored report is read directly. Otherwise the report
                    // service is asked for the report following the parsed change, with a
                    // five-second TimeSpan, so a client that just made a change sees it.
                    var report = string.IsNullOrWhiteSpace(lastChange)
                        ? await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken)
                        : await _reportService.WaitForReportAsync(ActivityValues.ActivityEntity, timeline.PublishKey, RandomSequence.Parse(lastChange), TimeSpan.FromSeconds(5), cancellationToken);

                    // A missing report leaves the array empty; the report gates whether activities
                    // are read at all but is not read itself.
                    reportActivities = Array.Empty<ActivityReportActivity>();
                    if (report != null)
                    {
                        // Activities are read for this timeline key only and for the shifted
                        // window.
                        reportActivities = await _activityReader.GetAsync(
                                new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, FromTime: fromTime, ToTime: toTime),
                                cancellationToken)
                            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
                    }

                    // IsActive != false treats null as active; over no active activities the
                    // nullable Min and Max give null.
                    var firstActive = reportActivities
                        .Where(a => a.IsActive != false)
                        .Min(a => (DateTimeOffset?)a.StartTime);

                    // With firstActive null, lifted comparisons below are false, so every inactive
                    // activity is dropped when none is active.
                    var lastActive = reportActivities
                        .Where(a => a.IsActive != false)
                        .Max(a => (DateTimeOffset?)a.EndTime);

                    // Filter out inactive activities that are after or before all active activities
                    activities = reportActivities
                        .Where(a => a.IsActive != false || (a.EndTime > firstActive && a.StartTime < lastActive))
                        .Select(a => new TimelineDetailsActivityViewModel(a,
                            a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                            a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                            isTagTimeline)).OrderBy(a => a.StartTime)
                        .ToArray();

                    // Groups are built from every read activity, including inactive ones that the
                    // filter dropped.
                    groups = CreateGroups(reportActivities);
                }
                else
                {
                    // The reader is chosen by source name; an unknown name is logged and the
                    // action returns null instead of throwing.
                    var externalSourceActivityReader = _timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);
                    if (externalSourceActivityReader == null)
                    {
                        ApplicationLog.WriteError($"ExternalActivitySource does not exists for timeline source {timeline.Source.Name}");
                        return null;
                    }

                    // External readers get the same window plus the client's offset, so they can
                    // place their own times.
                    var externalSourceActivityReaderResult = await externalSourceActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, timezoneOffset,
                        cancellationToken: cancellationToken).ConfigureAwait(false);

                    // Times are clipped as on the report path, but the result is not sorted here.
                    activities = externalSourceActivityReaderResult.Activities.Values
                        .Select(a => new TimelineDetailsActivityViewModel(a,
                            a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                            a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                            false
                            )).ToArray();
                    // External group colors arrive without a '#', which is added for the client.
                    groups = externalSourceActivityReaderResult.Groups.Values.Select(a => new TimelineDetailsGroupViewModel
                    {
                        GroupId = a.GroupId,
                        DisplayName = a.Name,
                        Color = $"#{a.Color}"
                    }).ToArray();
                }

                var viewModel = new TimelineDetailsViewModel
                {
                    TimelineKey = timeline.TimelineKey,
                    TimelineTypeName = timeline.Schema.Type.Name,
                    TimelineTypeDisplayName = TimelinesViewHelper.GetTimelineTypeName(timeline),
                    Activities = activities,
                    Groups = groups
                };

                // Rows are assigned only when there is something to lay out.
                if (viewModel.Activities.Any())
                {
                    TimelinesViewHelper.AssignActivityRows(viewModel.Activities);
                }

                return viewModel;
            }
            catch (Exception e)
            when (!e.IsCancelledBy(cancellationToken))
            {
                var errorMessage = await _errorHelper.CreateTimelineErrorMessageAsync(e, timelineKey, cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteError(errorMessage);
                throw;
            }
        }

        /// <summary>
        /// Streams one screenshot file. The path values must name the timeline's own owner and
        /// environment, so Read access on one timeline cannot reach another screenshot store.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("screenshot/{timelineKey}/{userId}/{environmentId}/{date}/{fileName}")]
        public async Task<IActionResult> GetScreenshot(string timelineKey, string userId, string environmentId, string date, string filename, CancellationToken cancellationToken)
        {
            var screenshotSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
            if (!screenshotSettings.Enabled)
            {
                // Disabled screenshots return 400 with a message; every screenshot action starts
                // with this check.
                return StatusCode(StatusCodes.Status400BadRequest, "Screenshots disabled.");
            }

            // The document is looked up from the raw path values before the timeline is checked; a
            // missing one gives 404.
            var document = await _screenshotsDatabase.GetAsync(userId, environmentId, cancellationToken);

            if (document == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            var timeline = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Read, false, cancellationToken);

            // A mismatch on either environment or owner id returns 400 without detail.
            if (!timeline.TimelineEnvironment.Environment.EnvironmentId.Equals(document.EnvironmentId) || !timeline.Owner.UserId.ToString().Equals(userId))
            {
                return new StatusCodeResult(StatusCodes.Status400BadRequest);
            }

            // int.Parse only sees the owner's id here, because a userId differing from it returned
            // 400 above; the date is parsed with the invariant culture.
            var screenshot = await _screenshotCaptureFileService.GetScreenshotAsync(
                int.Parse(userId),
                document.StorageId,
                DateTime.Parse(date, CultureInfo.InvariantCulture),
                filename,
                cancellationToken);

            if (screenshot == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            // A path ending in ".png" gives "png" and content type image/png; a path without an
            // extension gives "image/".
            var extension = Path.GetExtension(screenshot.FilePath);

            if (!string.IsNullOrEmpty(extension))
            {
                extension = extension.Remove(0, 1); //Remove .
            }

            // FileStreamResult disposes the stream after writing the response.
            var stream = await _screenshotCaptureFileService.OpenDownloadScreenshotStreamAsync(screenshot.FilePath, cancellationToken);
            return File(stream, $"image/{extension}");
        }

        /// <summary>
        /// Lists URLs for all of a day's screenshots on one timeline, oldest first, each with a
        /// thumbnail URL, a full-size URL and a local capture time.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getScreenshotUrlsForDay")]
        public async Task<IActionResult> GetScreenshotUrlsForDay(string timelineKey, string date, CancellationToken cancellationToken)
        {
            var screenshotSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
            if (!screenshotSettings.Enabled)
            {
                return StatusCode(StatusCodes.Status400BadRequest, "Screenshots disabled.");
            }

            // The helper resolves the timeline with Read access; the owner and environment then
            // come from the timeline, not from the request.
            var timeline = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Read, false, cancellationToken);

            var userId = timeline.Owner.UserId;
            var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);

            if (document == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            var globalSettings = _globalAppSettings.GetSnapshot();
            var dayStartShift = globalSettings.GetDayStartShift();

            // Unlike GetActivities, the day start is the parsed date plus the shift directly; the
            // range ends one day later.
            var from = DateTime.Parse(date, CultureInfo.InvariantCulture).Add(dayStartShift);

            var screenshots = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(
                userId,
                document.StorageId,
                from,
                from.AddDays(1),
                CaptureFileOrder.Ascending,
                cancellationToken);

            // URLs come from the provider, and ScreenshotAt is the capture key's local time in
            // JSON date form.
            var result = screenshots.Select(screenshot => new ScreenshotViewModel
            {
                TimelineKey = timelineKey,
                FullSize = _screenshotUrlProvider.FullSizeUrl(timelineKey, document.EnvironmentId, screenshot),
                Thumbnail = _screenshotUrlProvider.ThumbnailUrl(timelineKey, document.EnvironmentId, screenshot),
                ScreenshotAt = JsonHelper.ToJsonDateTime(screenshot.Key.LocalTime())
            }).ToArray();

            return new JsonResult(result);
        }

        /// <summary>
        /// Makes sure thumbnails exist for the listed image names on a timeline the caller can
        /// read.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("ensureThumbnail")]
        public async Task<IActionResult> EnsureThumbnail([FromBody] EnsureThumbnailViewModel requestData, CancellationToken cancellationToken)
        {
            var screenshotSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
            if (!screenshotSettings.Enabled)
            {
                return StatusCode(StatusCodes.Status400BadRequest, "Screenshots disabled.");
            }

            var timeline = await _timelineHandlerHelper.GetTimelineAsync(requestData.TimelineKey, TimelineAccessType.Read, false, cancellationToken);

            var userId = timeline.Owner.UserId;
            var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken: cancellationToken);

            if (document == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            // Each name is parsed on its own; names that don't parse are skipped without an error.
            foreach (var image in requestData.Images)
            {
                var screenshotCaptureFile = ParseScreenshotFromParameters(image, userId, document.StorageId);

                if (screenshotCaptureFile != null)
                {
                    await _screenshotCaptureFileService.EnsureThumbnailExistsAsync(screenshotCaptureFile, cancellationToken);
                }
            }
            // Returns 200 whether or not any name parsed or any thumbnail was made.
            return new StatusCodeResult(StatusCodes.Status200OK);
        }

        /// <summary>
        /// Deletes a single screenshot named by its URL and requires Write access to the timeline.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("deleteScreenshot")]
        public async Task<IActionResult> DeleteScreenshot([FromBody] DeleteThumbnailViewModel requestData, CancellationToken cancellationToken)
        {
            var screenshotSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
            if (!screenshotSettings.Enabled)
            {
                return StatusCode(StatusCodes.Status400BadRequest, "Screenshots disabled.");
            }

            var timeline = await _timelineHandlerHelper.GetTimelineAsync(requestData.TimelineKey, TimelineAccessType.Write, false, cancellationToken);

            var userId = timeline.Owner.UserId;
            var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);

            if (document == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            //Remove url parameters
            var image = requestData.Image.Split('?')[0];

            // Only the file name part is parsed, so "a/b/name.jpg?x=1" is reduced to "name.jpg" by
            // the split above and the parser together.
            var screenshotCaptureFile = ParseScreenshotFromParameters(image, userId, document.StorageId);

            if (screenshotCaptureFile == null)
            {
                // Both the raw and the stripped name go into the message to show which input
                // failed.
                throw new OperationValidationException($"Failed to parse screenshot name '{requestData.Image} or {image}'");
            }

            // Deletion is tagged as user-demanded, unlike the range deletion below.
            await _screenshotCaptureFileService.DeleteCaptureFileAsync(screenshotCaptureFile, ScreenshotDeleteReason.UserDemand, cancellationToken);
            return new StatusCodeResult(StatusCodes.Status200OK);
        }

        /// <summary>
        /// Deletes the screenshots in every selection for each listed timeline. A caller who does
        /// not own a timeline needs AddActivity access to it, and the owner needs Write.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("deleteScreenshotsInRange")]
        public async Task<IActionResult> DeleteScreenshotsInRange([FromBody] DeleteInRangeDto deleteScreenshotsDto, CancellationToken cancellationToken)
        {
            var screenshotSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
            if (!screenshotSettings.Enabled)
            {
                return StatusCode(StatusCodes.Status400BadRequest, "Screenshots disabled.");
            }

            // Null keys throw; an empty array deletes nothing and returns 200.
            if (deleteScreenshotsDto.TimelineKeys == null)
            {
                throw new ArgumentNullException(nameof(deleteScreenshotsDto.TimelineKeys));
            }

            foreach (var timelineKey in deleteScreenshotsDto.TimelineKeys)
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);

                // The access level depends on ownership: another user's timeline is checked for
                // AddActivity, and the caller's own for Write.
                var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline,
                    timeline.OwnerId != _requestStore.User.UserId ? TimelineAccessType.AddActivity : TimelineAccessType.Write,
                    cancellationToken: cancellationToken);

                var userId = timelineResult.Owner.UserId;
                var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timelineResult.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);

                // A missing document stops the loop with 404, but timelines processed before it
                // keep their deletions.
                if (document == null)
                {
                    return new StatusCodeResult(StatusCodes.Status404NotFound);
                }

                // The same selections are applied to each timeline's storage.
                await DeleteScreenshotsAsync(userId, document.StorageId, deleteScreenshotsDto.Selections, cancellationToken)
                    .ConfigureAwait(false);
            }
            return new StatusCodeResult(StatusCodes.Status200OK);
        }

        /// <summary>
        /// Deletes activities in the selected intervals on exactly one timeline and returns that
        /// timeline's key with its newest change id.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("deleteForTimeline")]
        public async Task<TimelineLastChangeViewModel[]> DeleteForTimelineAsync([FromBody] DeleteInRangeDto deleteTimelineActivitiesDto, CancellationToken cancellationToken)
        {
            if (deleteTimelineActivitiesDto.TimelineKeys == null)
            {
                throw new ArgumentNullException(nameof(deleteTimelineActivitiesDto.TimelineKeys));
            }

            // Single() throws unless exactly one key is given.
            var timeline = await _timelineService.GetTimelineAsync(deleteTimelineActivitiesDto.TimelineKeys.Single(), cancellationToken);

            // The same ownership rule as range deletion picks AddActivity or Write access.
            var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline,
                timeline.OwnerId != _requestStore.User.UserId ? TimelineAccessType.AddActivity : TimelineAccessType.Write, cancellationToken: cancellationToken);

            if (timelineResult == null)
            {
                throw new OperationValidationException($"Failed to get timeline with key {deleteTimelineActivitiesDto.TimelineKeys}");
            }

            // Each selection's JSON start and end are converted to DateTimeSeconds and passed as
            // one interval; the service returns the updated timeline and the changes it wrote.
            var (updatedTimeline, changes) = await _activityService.DeleteActivitiesAsync(timelineResult.Timeline,
                deleteTimelineActivitiesDto.Selections.Select(a => Interval.Create((DateTimeSeconds)JsonHelper.FromJsonDateTime(a.Start), (DateTimeSeconds)JsonHelper.FromJsonDateTime(a.End))).ToArray(),
                cancellationToken);
            // Last() throws if the service reports no changes.
            return new[] { new TimelineLastChangeViewModel(updatedTimeline.TimelineKey, changes.Last().ChangeId.Format()) };
        }

        /// <summary>
        /// Returns the screenshot snapped to a JSON timestamp, with URLs, neighbour times for
        /// paging and a display size.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getScreenshotUrl")]
        public async Task<IActionResult> GetScreenshotUrl(string timelineKey, long screenshotTime, CancellationToken cancellationToken)
        {
            var screenshotSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();
            if (!screenshotSettings.Enabled)
            {
                return StatusCode(StatusCodes.Status400BadRequest, "Screenshots disabled.");
            }

            var timeline = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Read, false, cancellationToken);

            var userId = timeline.Owner.UserId;
            var document = await _screenshotsDatabase.GetAsync(userId.ToString(), timeline.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);

            if (document == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            // The timestamp is converted from JSON time, and the service finds the snap at that
            // time in the owner's storage.
            var snappedFile = await _screenshotCaptureFileService.GetSnapAtAsync(userId, document.StorageId, JsonHelper.FromJsonDateTime(screenshotTime), cancellationToken);

            // A missing snap, an empty thumbnail path or a failed thumbnail gives 404; because of
            // short-circuiting, the thumbnail is ensured only when a path exists.
            if (string.IsNullOrEmpty(snappedFile?.ThumbnailFilePath) || !await _screenshotCaptureFileService.EnsureThumbnailExistsAsync(snappedFile, cancellationToken))
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            // Neighbours drive previous and next navigation, and a missing one leaves its time
            // null.
            var previousSnap = await _screenshotCaptureFileService.GetPreviousSnapAsync(snappedFile, cancellationToken);
            var nextSnap = await _screenshotCaptureFileService.GetNextSnapAsync(snappedFile, cancellationToken);

            // Unknown width or height falls back to the default thumbnail dimension, and the size
            // is scaled uniformly against the default thumbnail size.
            var upScaledImageSize =
                ImageSizeScalingHelper.UniformScaleByMaxResolution(
                    new ImageSize(snappedFile.Key.Width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width, snappedFile.Key.Height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height),
                    ImageSizeDefaults.ThumbnailDefaultSize);

            // When the helper reports the scaled size as upscaled relative to the source, the
            // source size is used instead.
            if (ImageSizeScalingHelper.IsUpscaled(upScaledImageSize, new ImageSize(snappedFile.Key.Width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width, snappedFile.Key.Height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height)))
            {
                upScaledImageSize = new ImageSize(snappedFile.Key.Width ?? ImageSizeDefaults.ThumbnailDefaultSize.Width, snappedFile.Key.Height ?? ImageSizeDefaults.ThumbnailDefaultSize.Height);
            }

            var dto = new ScreenshotViewModel
            {
                TimelineKey = timelineKey,
                FullSize = _screenshotUrlProvider.FullSizeUrl(timelineKey, document.EnvironmentId, snappedFile),
                Thumbnail = _screenshotUrlProvider.ThumbnailUrl(timelineKey, document.EnvironmentId, snappedFile),
                ScreenshotAt = JsonHelper.ToJsonDateTime(snappedFile.Key.LocalTime()),
                NextScreenshotAt = nextSnap == null ? null : JsonHelper.ToJsonDateTime(nextSnap.Key.LocalTime()),
                PreviousScreenshotAt = previousSnap == null ? null : JsonHelper.ToJsonDateTime(previousSnap.Key.LocalTime()),
                Width = upScaledImageSize.Width,
                Height = upScaledImageSize.Height,
            };

            return new JsonResult(dto);
        }

        /// <summary>
        /// Builds group view models from report activities, one per activity that has a group, so
        /// repeated groups repeat. The first activity decides whether tag-style group lists or
        /// plain groups are used.
        /// </summary>
        private TimelineDetailsGroupViewModel[] CreateGroups(ActivityReportActivity[] activities)
        {
            // Covers an empty array, and also a null first element, by returning no groups.
            if (activities.FirstOrDefault() == null)
            {
                return Array.Empty<TimelineDetailsGroupViewModel>();
            }

            if (activities.First().GroupList != null)
            {
                // Group lists take display name and billable flag from their tag name, a colour
                // from TagUtil.GetColor over the list and its groups, and the list colour as icon
                // hash.
                return activities.Where(c => c.GroupList != null)
                    .Select(f => new TimelineDetailsGroupViewModel
                    {
                        Key = f.GroupList.Key,
                        ReportGroupType = f.GroupList.ReportGroupType,
                        GroupId = f.GroupListId.ToString(),
                        DisplayName = TagUtil.GetTagCombinationDisplayName(f.GroupList.Name),
                        IsBillable = TagLabels.IsBillable(f.GroupList.Name),
                        Color = $"#{TagUtil.GetColor(f.GroupList.Color, f.GroupList.Groups, d => d.Color, e => e.SkipColor)}",
                        IconHash = f.GroupList.Color,
                    })
                    .ToArray();
            }

            // Plain groups use their own name and colour; the icon hash is that of the 16-pixel
            // icon when present, else the colour.
            return activities.Where(g => g.Group != null)
                .Select(i =>
                    new TimelineDetailsGroupViewModel
                    {
                        Key = i.Group.Key,
                        ReportGroupType = i.Group.ReportGroupType,
                        GroupId = i.GroupId.ToString(),
                        DisplayName = i.Group.Name,
                        Color = $"#{i.Group.Color}",
                        IconHash = i.Group.Icon16 != null ? i.Group.Icon16.GetIconHash() : i.Group.Color
                    })
                .ToArray();
        }

        /// <summary>
        /// Turns an image URL or path into a CaptureFile in the given storage, or returns null when
        /// the file name doesn't follow the capture naming pattern.
        /// </summary>
        private CaptureFile ParseScreenshotFromParameters(string requestDataImage, int userId, string screenshotStorageId)
        {
            // Directories and URL path segments are dropped, so "a/b/name.jpg" parses as
            // "name.jpg".
            var fileName = Path.GetFileName(requestDataImage);
            if (!CaptureFileHelper.TryParseFileName(fileName, out var timestamp, out var screenNumber, out var monitor, out var progressIntervalKey, out var isSnap, out var extension, out var isThumbnail))
            {
                return null;
            }

            // isThumbnail is not passed on, so a thumbnail name resolves to the same capture file
            // as its full-size image.
            return _screenshotStorageService.CreateCaptureFile(userId, screenshotStorageId, timestamp, screenNumber, monitor, progressIntervalKey, isSnap, extension);
        }

        /// <summary>
        /// Collects screenshots for all selections before deleting any. A selection whose lookup
        /// returns null throws before this storage loses any file, and each deletion is tagged as
        /// an entity change.
        /// </summary>
        private async Task DeleteScreenshotsAsync(int? userId, string storageId, Interval<long>[] selections, CancellationToken cancellationToken)
        {
            var filesToDelete = new List<CaptureFile>();
            foreach (var selection in selections)
            {
                // Selection bounds are JSON times converted to DateTime before the range lookup.
                var fromDate = JsonHelper.FromJsonDateTime(selection.Start);
                var toDate = JsonHelper.FromJsonDateTime(selection.End);

                var screenshots = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(userId, storageId, fromDate, toDate, CaptureFileOrder.Ascending, cancellationToken);
                if (screenshots == null)
                {
                    throw new OperationValidationException($"Failed to get screenshots between {fromDate} and {toDate}");
                }

                filesToDelete.AddRange(screenshots);
            }

            foreach (var file in filesToDelete)
            {
                await _screenshotCaptureFileService.DeleteCaptureFileAsync(file, ScreenshotDeleteReason.EntityChange, cancellationToken);
            }
        }
    }
}
