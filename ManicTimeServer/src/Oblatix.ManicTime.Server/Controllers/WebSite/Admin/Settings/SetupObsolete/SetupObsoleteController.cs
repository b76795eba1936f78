using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete
{
    [Route("ui-api/setup-obsolete")]
    public class SetupObsoleteController : Controller
    {
        private readonly IAuthorizer _authorizer;
        /// <summary>
        /// Source of the deployment file: reads go through GetSnapshot, and writes go through a
        /// global-scope updater that must be committed.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;

        public SetupObsoleteController(IAuthorizer authorizer, GlobalAppSettings globalAppSettings)
        {
            _authorizer = authorizer;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet("")]
        public async Task<object> Get(CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            var deploymentFile = _globalAppSettings
                .GetSnapshot()
                .GetDeploymentFile();
            // When no deployment file has been stored yet, the action returns null rather than an
            // error.
            if (deploymentFile == null)
            {
                return null;
            }

            // Validation runs with true here, while the CheckUser and save paths call
            // Validate(false).
            deploymentFile.Validate(true);
            return JsonDeploymentFile.CreateManicTimeSettingsFromJson(deploymentFile);
        }

        [Authorize]
        [HttpGet("checkUser")]
        public async Task<object> CheckUser(string clientUsername, string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, cancellationToken);

            // Callers authorized for ModifyNotAllowed get true without any domain lookup.
            // SaveSetupSettingsJsonAsync uses the same check to decide whether to persist.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
            {
                return true;
            }

            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                {
                    return false;
                }

                var userFullNameParts = clientUsername.Split('\\');
                if (userFullNameParts.Length != 2)
                {
                    return false;
                }

                // When the form does not send a new client password, the one stored in the
                // deployment file's Server section is checked instead. It is null if there is no
                // file or no Server section.
                if (!updateClientPassword)
                {
                    var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
                    var deploymentFile = globalAppSettingsSnapshot.GetDeploymentFile();
                    deploymentFile?.Validate(false);
                    clientPassword = deploymentFile?.Server?.Password;
                }

                // The first part names the domain to contact, and the context is disposed when the
                // method returns.
                using var ctx = new PrincipalContext(ContextType.Domain, userFullNameParts[0]);
                return ctx.ValidateCredentials(userFullNameParts[1], clientPassword);
            }
            catch (Exception ex)
            {
                // Any exception raised by the lookups or the domain call is logged and reported as
                // false, so the caller never sees an exception from this check.
                ApplicationLog.WriteError(ex);
                return false;
            }
        }


        [Authorize]
        [HttpPost("")]
        public async Task<object> Post(
            string licenseType,
            string licenseName,
            string licenseKey,
            string serverUrl,
            bool publishTagTimeline,
            bool publishTagTimelineLegacy,
            bool publishComputerUsageTimeline,
            bool publishApplicationsTimeline,
            bool publishDocumentsTimeline,
            bool publishScreenshots,
            string loadTagsFromServerOption,
            string publishInterval,
            bool hideIcon,
            string password,
            bool allowUserSettingsEdit,
            bool allowUserOffTheRecord,
            string dataFolderOption,
            string dataFolder,
            bool checkForNewVersion,
            int awayWhenInactiveFor,
            bool showAwayView,
            bool enableScreenshots,
            bool trackPrivateBrowsing,
            bool trackingScheduleEnabled,
            string[] trackingScheduleWeekdays,
            string trackingScheduleFrom,
            string trackingScheduleTo,
            string applicationTracking,
            string applicationsList,
            string webSiteTracking,
            string webSitesList,
            string logOnAs,
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            bool updatePassword)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.CreateSetup, CancellationToken.None);

            var settings = new ManicTimeSettings();

            var jsonSettings = new JsonDeploymentFile();

            // A folder typed in the form is ignored unless the custom option is chosen. Paths is
            // then set only when the folder is non-empty.
            if (dataFolderOption != "custom")
            {
                dataFolder = null;
            }

            if (!string.IsNullOrEmpty(dataFolder))
            {
                jsonSettings.Paths = new PathsSettings
                {
                    DataDir = dataFolder
                };
            }

            // Hiding the icon also turns off the coming-from-away notification further down.
            if (hideIcon)
            {
                jsonSettings.PrivacyAndNotifications.ShowTrayIcon = false;
            }

            // A password of only whitespace counts as none, and Database is then left unset.
            // SaveSetupSettingsJsonAsync may later fill in the stored password.
            if (!string.IsNullOrEmpty(password?.Trim()))
            {
                jsonSettings.Database = new DatabaseSettings
                {
                    Password = password.Trim()
                };
            }

            jsonSettings.General.AllowEdit = allowUserSettingsEdit;

            ParseJsonTrackingLists(
                jsonSettings,
                applicationTracking,
                applicationsList,
                webSiteTracking,
                webSitesList);

            // For example, hideIcon true with showAwayView true gives false, because the
            // notification is shown only while the icon is visible.
            jsonSettings.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;
            jsonSettings.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;

            jsonSettings.Tracking.AllowOffTheRecord = allowUserOffTheRecord;

            jsonSettings.Screenshots.EnableScreenshots = enableScreenshots;

            ParseJsonTrackingSchedule(jsonSettings, trackingScheduleEnabled, trackingScheduleWeekdays, trackingScheduleFrom, trackingScheduleTo);

            jsonSettings.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;


            // "license" sets License only when both name and key are non-blank, stored as name,
            // newline, key (both trimmed). "trial" stores the literal "trial". Any other value
            // leaves License untouched.
            if (licenseType == "license")
            {
                if (!(string.IsNullOrEmpty(licenseKey?.Trim())
                      || string.IsNullOrEmpty(licenseName?.Trim())))
                {
                    jsonSettings.Licensing.License = $"{licenseName.Trim()}\n{licenseKey.Trim()}";
                }
            }
            else
            {
                if (licenseType == "trial")
                {
                    jsonSettings.Licensing.License = "trial";
                }
            }

            // The version-check choice is written to both the ManicTimeSettings object and the
            // JSON file.
            settings.Upgrade = new ManicTimeSettingsUpgrade { Check = checkForNewVersion, };
            jsonSettings.AutomaticVersionCheck.Enabled = checkForNewVersion;

            // The whole Server section, including every publish option below, is built only when a
            // non-blank server URL is given. Otherwise those options are dropped.
            if (!string.IsNullOrEmpty(serverUrl?.Trim()))
            {
                var settingsServer = new SettingsServer
                {
                    Url = serverUrl.Trim()
                };

                var timelines = new System.Collections.Generic.List<SettingsServerTimelineDto>();

                if (publishTagTimeline)
                {
                    // Only the tags timeline can have a Home: null in legacy mode, otherwise
                    // "server". The other timelines always get null.
                    timelines.Add(new SettingsServerTimelineDto
                    {
                        Home = publishTagTimelineLegacy ? null : "server",
                        SchemaName = "ManicTime/Tags",
                    });
                }

                if (publishComputerUsageTimeline)
                {
                    timelines.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "ManicTime/ComputerUsage",
                    });
                }

                if (publishApplicationsTimeline)
                {
                    timelines.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "ManicTime/Applications"
                    });
                }

                if (publishDocumentsTimeline)
                {
                    timelines.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "ManicTime/Documents",
                    });
                }

                settingsServer.Timelines = timelines.ToArray();

                settingsServer.PublishScreenshots = publishScreenshots;

                // A publish interval that is not an integer, such as an empty string, leaves
                // SyncInterval at its default.
                if (int.TryParse(publishInterval, out var publishIntervalValue))
                {
                    settingsServer.SyncInterval = publishIntervalValue;
                }

                // "skip" leaves ApproveTagsType unset, and every other option goes through
                // ApprovedTagTypeMapper.
                if (loadTagsFromServerOption != "skip")
                {
                    settingsServer.ApproveTagsType =
                        SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
                }

                // Credentials are stored only for the custom log-on option with a non-blank
                // username. The username is trimmed, but the password is stored as sent.
                if (logOnAs == "custom")
                {
                    if (!string.IsNullOrEmpty(clientUsername?.Trim()))
                    {
                        settingsServer.Username = clientUsername.Trim();
                        settingsServer.Password = clientPassword;
                    }
                }

                jsonSettings.Server = settingsServer;
            }

            // The saved file may differ from jsonSettings, because stored passwords are merged in
            // and it is validated.
            var saved = await SaveSetupSettingsJsonAsync(jsonSettings, updatePassword, updateClientPassword, CancellationToken.None);

            // The XML export is built from the merged file, so it carries the same passwords that
            // were saved.
            var exportSettings = JsonDeploymentFile.CreateManicTimeSettingsFromJson(saved);
            var serializer = new MemoryXmlSerializer<ManicTimeSettings>();
            var result = serializer.Serialize(exportSettings);
            var memoryStream = new MemoryStream(new UTF8Encoding(true).GetBytes(result));

            Response.ContentType = MediaTypes.ApplicationXml;
            // Headers are set before the stream is returned so the browser downloads the body as
            // ManicTimeSettings.xml.
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeSettings.xml");

            return memoryStream;
        }

        /// <summary>
        /// Turns a multi-line text box into an array with one trimmed entry per non-empty line. A
        /// null list stays null.
        /// </summary>
        private string[] SplitTrackingList(string list)
        {
            if (list == null)
            {
                return null;
            }

            var rows = list.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries);
            return rows.Select(row => row.Trim()).ToArray();
        }

        private void ParseJsonTrackingSchedule(
            JsonDeploymentFile jsonSettings,
            bool trackingScheduleEnabled,
            string[] trackingScheduleWeekdays,
            string trackingScheduleFrom,
            string trackingScheduleTo)
        {
            // With the schedule disabled or no weekdays selected, Tracking.Schedule is left unset.
            if (!trackingScheduleEnabled)
            {
                return;
            }

            if (trackingScheduleWeekdays == null)
            {
                return;
            }

            // TimeSpan.Parse throws a FormatException on text it cannot read, and that failure
            // propagates out of Post. "8:5" parses as 8 h 5 min and is written as "08:05" by the
            // hh\:mm format.
            var trackFrom = TimeSpan.Parse(trackingScheduleFrom);
            var trackTo = TimeSpan.Parse(trackingScheduleTo);

            // Each weekday string is parsed as an int, and every selected day gets the same from
            // and to times.
            jsonSettings.Tracking.Schedule = new TrackingScheduleDto
            {
                Days = trackingScheduleWeekdays.Select(daySource =>
                        new Day(int.Parse(daySource), new TrackingEnabledDto($"{trackFrom:hh\\:mm}", $"{trackTo:hh\\:mm}")))
                    .ToArray()
            };
        }

        private void ParseJsonTrackingLists(
            JsonDeploymentFile jsonSettings,
            string processesTrackingType,
            string processesList,
            string siteTrackingType,
            string sitesList)
        {
            // Only the value "all" means no restriction. When both sides are "all", TrackingLists
            // stays null entirely.
            var allowedProcessesSelected = processesTrackingType == "all";
            var allowedSitesSelected = siteTrackingType == "all";

            if (allowedProcessesSelected && allowedSitesSelected)
            {
                return;
            }

            // Once either side restricts tracking, the lists object is created with
            // IncludeChildProcesses off.
            jsonSettings.Tracking.TrackingLists = new TrackingListsDto
            {
                IncludeChildProcesses = false
            };

            // "only" fills the whitelist and "except" fills the blacklist. "all" or any other
            // value leaves both lists for that side null.
            if (processesTrackingType == "only")
            {
                jsonSettings.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(processesList);
            }
            else if (processesTrackingType == "except")
            {
                jsonSettings.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(processesList);
            }

            if (siteTrackingType == "only")
            {
                jsonSettings.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(sitesList);
            }
            else if (siteTrackingType == "except")
            {
                jsonSettings.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(sitesList);
            }
        }



        /// <summary>
        /// The form does not resend stored passwords, so this method fills them from the currently
        /// stored deployment file before validating and persisting.
        /// </summary>
        private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile, bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
            var deploymentFile = globalAppSettingsSnapshot.GetDeploymentFile();

            deploymentFile?.Validate(false);

            // Without a new client password, a server entry with no username gets its password
            // cleared. One with a username keeps the stored password.
            if (!updateClientPassword)
            {
                if (newDeploymentFile.Server != null)
                {
                    newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username)
                        ? null
                        : deploymentFile?.Server?.Password;
                }
            }

            // Without a new database password, an empty one is replaced by the stored one, which
            // may be null when nothing is stored.
            if (!updatePassword)
            {
                if (string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
                {
                    newDeploymentFile.Database.Password = deploymentFile?.Database?.Password;
                }
            }

            newDeploymentFile.Validate();

            // Callers authorized for ModifyNotAllowed skip persisting but still get the merged
            // file back, so Post returns XML either way.
            if (!await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
            {
                // SetDeploymentFile takes effect only after CommitAsync, and the updater is
                // disposed at the end of the block.
                using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
                updater.SetDeploymentFile(newDeploymentFile);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            return newDeploymentFile;
        }
    }
}
