/*
 * Serves the admin UI endpoints under ui-api/generalSettings. They read and write server settings:
 * display and export options, work time rules, the default server role, the password policy and
 * two UI flags. Reads take a snapshot from GlobalAppSettings. Writes open an updater, call its
 * setters and then CommitAsync, and the updater is disposed by using. Post, PostWorktime,
 * SaveDefaultRole and SavePasswordPolicy first return silently when the caller holds
 * ModifyNotAllowed, then assert their specific operation. PostWorktime merges the posted per-owner
 * custom work times into the stored list through ModifyCustomWorkTimes and SetCustomWorkTime
 * before it opens its updater.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Logging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General
{
    [Route("ui-api/generalSettings")]
    public class GeneralSettingsController : Controller
    {
        private readonly IUserDatabase _userDatabase;
        private readonly DefaultCategoriesSaver _defaultCategoriesSaver;
        private readonly IAuthorizer _authorizer;
        private readonly IMultitenancySettings _multitenancySettings;

        private readonly GlobalAppSettings _globalAppSettings;
        private readonly RequestStore _requestStore;
        private readonly LanguagesEnumerator _languagesEnumerator;
        private readonly GeneralSettingsControllerService _generalSettingsControllerService;

        public GeneralSettingsController(
            IUserDatabase userDatabase,
            DefaultCategoriesSaver defaultCategoriesSaver,
            IAuthorizer authorizer,
            IMultitenancySettings multitenancySettings,
            GlobalAppSettings globalAppSettings,
            RequestStore requestStore,
            LanguagesEnumerator languagesEnumerator,
            GeneralSettingsControllerService generalSettingsControllerService)
        {
            _userDatabase = userDatabase;
            _defaultCategoriesSaver = defaultCategoriesSaver;
            _authorizer = authorizer;
            _multitenancySettings = multitenancySettings;
            _globalAppSettings = globalAppSettings;
            _requestStore = requestStore;
            _languagesEnumerator = languagesEnumerator;
            _generalSettingsControllerService = generalSettingsControllerService;
        }

        /// <summary>
        /// Requires only an authenticated user, with no operation assertion. IsServerUrlEditable
        /// reports whether a serverUrl sent to Post would actually be stored.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("getSettingsUIData")]
        public ServerSettingsViewModel GetSettingsUIData()
        {
            var queryAppSettings = _globalAppSettings.GetSnapshot();

            return new ServerSettingsViewModel
            {
                ServerUrl = queryAppSettings.GetActualServerUrl(),
                IsServerUrlEditable = queryAppSettings.CanUpdateServerUrl(),
            };
        }
        
        [Authorize]
        [HttpGet]
        [Route("getLanguages")]
        public LanguageModel[] GetLanguages()
        {
            // Returns the enumerator's array as is, with no authorization beyond login.
            return _languagesEnumerator.GetAllLanguages();
        }
        
        [Authorize]
        [HttpGet]
        [Route("getWorkTime")]
        public async Task<WorkTimeSettingsViewModel> GetWorkTime(CancellationToken cancellationToken)
        {
            // Runs before anything is read, so a caller without EditWorktimeSettings sees none of
            // the work time data or the user list.
            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings, cancellationToken);
            
            var settingsSnapshot = _globalAppSettings.GetSnapshot();

            // Read once and passed to every custom work time view model, so all entries are shown
            // against the same day start shift.
            DayStartShift dayStartShift = settingsSnapshot.GetDayStartShift();
            
            // With multitenancy enabled the user list holds only the requesting user. Otherwise it
            // holds every user in the database.
            var users = _multitenancySettings.Enabled
                ? new [] { _requestStore.User }
                : await _userDatabase.GetAllUsersAsync(cancellationToken);

            return new WorkTimeSettingsViewModel()
            {
                Settings = await _generalSettingsControllerService.CreateGeneralSettingsAsync(_requestStore.User, cancellationToken),
                Users = 
                    users
                        .Select(a =>
                            new WorkTimeUser(a))
                        .OrderBy(a => a.Name)
                        .ToArray(),
                ActiveTimeSettings = new WorkTimeActiveTimeSettings(settingsSnapshot.GetWorkTimeActiveTime()),
                CustomWorkTimeSettings = settingsSnapshot
                    .GetWorkTimeCustomWorkTime()
                    .Select(a => new WorkTimeCustomWorkTimeSettings(a, dayStartShift))
                    .ToArray()
            };
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task Post(
            string serverUrl,
            string language,
            bool sendErrorReports,
            int firstDayOfWeek,
            bool hourFormat24,
            string dateFormat,
            string decimalSeparator,
            bool usersCanRenameTimeline,
            bool usersCanDeleteTimeline,
            bool useDecimalHourFormat,
            bool customCategoriesEnabled,
            string csvDelimiter,
            string exportDateFormat)
        {
            // A caller holding ModifyNotAllowed gets a normal completed response, but nothing is
            // written. The same pattern guards every admin write below.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditGeneralSettings);

            var queryAppSettings = _globalAppSettings.GetSnapshot();

            // Runs only on the change from enabled to disabled. Custom categories are deleted and
            // the default ones are recreated or updated. Posting false while the setting is
            // already false does nothing here. This happens before the updater is opened, so it is
            // not part of the commit below.
            if (queryAppSettings.GetGeneralCustomCategoriesEnabled() && customCategoriesEnabled == false)
            {
                await _defaultCategoriesSaver.DeleteCustomCategories();

                await _defaultCategoriesSaver.CreateOrUpdateDefaultCategoriesAsync(CancellationToken.None);
            }

            // With multitenancy the updater presumably targets the current tenant's scope; without
            // it, the global scope. PostWorktime makes the same choice.
            using var updater = _multitenancySettings.Enabled
                ? await _globalAppSettings.GetUpdaterAsync()
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            
            updater.SetGeneralCustomCategoriesEnabled(customCategoriesEnabled);

            // The URL is stored only when the settings allow changing it and a non-empty value was
            // sent. The environment device name comes from that URL and is upper-cased with the
            // invariant culture.
            if (updater.CanUpdateServerUrl() && !String.IsNullOrEmpty(serverUrl))
            {
                updater.SetServerUrl(serverUrl);
                updater.SetEnvironmentDeviceName(serverUrl.GetDeviceNameFromUrl().ToUpperInvariant());
            }

            // These values are stored as received. Null strings are passed straight to the
            // setters.
            updater.SetDisplayLanguage(language);
            
            updater.SetDisplayHourFormat(hourFormat24);
            updater.SetDisplayDateFormat(dateFormat);
            // Cast by the DayOfWeek numbering: 0 is Sunday, 1 is Monday and so on up to 6 for
            // Saturday.
            updater.SetGeneralFirstDayOfWeek((DayOfWeek)firstDayOfWeek);
            updater.SetDisplayDecimalSeparator(decimalSeparator);
            updater.SetDisplayStatisticsTimeSpanFormat(useDecimalHourFormat);
            
            updater.SetExportCsvDelimiter(csvDelimiter);
            // The parse ignores case and also accepts numeric strings. If the string is null or
            // doesn't match, the stored export date format stays as it was.
            if (Enum.TryParse(exportDateFormat, true, out ExportDateTimeFormat exportDateTimeFormat))
            {
                updater.SetExportDateTimeFormat(exportDateTimeFormat);
            }
            
            // CancellationToken.None means an aborted request does not cancel the commit.
            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("postWorktime")]
        public async Task PostWorktime(
            sbyte shiftDayStart, 
            /* required presence */
            bool requiredPresenceEnabled,
            string requiredPresenceFrom,
            string requiredPresenceTo,
            /* expected work hours */
            string expectedUserWorkHours,
            bool expectedUserWorkHoursEnabled,
            /* active time settings */
            int activeTimeSource,
            int activeTagsType,
            string activeTags,
            /* custom wt settings */
            string customWorktimeSettingsJson
        )
        {

            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
            {
                return;
            }
            
            // The snapshot supplies the current required presence times and expected hours, which
            // are kept when a section is disabled. It also supplies the stored custom work time
            // list that gets merged.
            var snapshot = _globalAppSettings.GetSnapshot();
            
            
            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings);

            // Each line of activeTags is one tag combination. A null or empty string yields null
            // Tags rather than an empty array.
            string[]? tagCombinations = 
                !String.IsNullOrEmpty(activeTags)
                    ? activeTags.SplitIntoLines()
                    : null;

            // A missing JSON field gives null here. ModifyCustomWorkTimes treats null as "keep no
            // custom entries".
            var userWorkTimeSettings = customWorktimeSettingsJson == null 
                ? null 
                : JsonConvert.DeserializeObject<Server.Settings.CustomWorkTimeSettingsDto[]>(customWorktimeSettingsJson);

            var currentWorkTimeRequiredPresenceSettings = snapshot.GetWorkTimeRequiredPresence();
            var currentExpectedWorkHoursSettings = snapshot.GetWorkTimeExpectedWorkHours();
            // The merge happens before the updater is opened and only changes the list that will
            // be passed to SetWorkTimeCustomWorkTime.
            var customWorkTimeSettingsToSave = ModifyCustomWorkTimes(userWorkTimeSettings, snapshot);
            
            using var updater = _multitenancySettings.Enabled
                ? await _globalAppSettings.GetUpdaterAsync().ConfigureAwait(false)
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
            
            updater.SetDayStartShift(new DayStartShift(shiftDayStart));
            
            // When presence is disabled, the previous start and end times are kept, so turning it
            // back on later restores them. When it is enabled, TimeSpan.Parse throws on a missing
            // or malformed time, and nothing gets committed.
            updater.SetWorkTimeRequiredPresence(new RequiredPresenceSettings
            {
                Enabled = requiredPresenceEnabled,
                StartTimeOfDay = requiredPresenceEnabled ? TimeSpan.Parse(requiredPresenceFrom) : currentWorkTimeRequiredPresenceSettings.StartTimeOfDay,
                EndTimeOfDay = requiredPresenceEnabled ? TimeSpan.Parse(requiredPresenceTo) : currentWorkTimeRequiredPresenceSettings.EndTimeOfDay,
            });
            updater.SetWorkTimeExpectedWorkHours(new ExpectedWorkHoursSettings
            {
                Enabled = expectedUserWorkHoursEnabled,
                Hours = expectedUserWorkHoursEnabled ? double.Parse(expectedUserWorkHours, CultureInfo.InvariantCulture) : currentExpectedWorkHoursSettings.Hours,
            });
            
            updater.SetWorkTimeActiveTime(new ServerActiveTimeSettings
                                          {
                                              Tags = tagCombinations
                                                  ?.Where(a => a.GetAllSingleTagsInSingleCasingFromTagCombination().All(TagUtil.IsValidTag))
                                                  .ToArray(),
                                              Source = (ActiveTimeSource)activeTimeSource,
                                              Type = (ActiveTagsType)activeTagsType
                                          }
                                         );
            
            updater.SetWorkTimeCustomWorkTime(customWorkTimeSettingsToSave);


            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("saveDefaultRole")]
        public async Task SaveDefaultRole(int roleId)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles);

            // Anonymous roles and ids that match no ServerRole in All are ignored silently. The
            // request still completes normally.
            if (new[] { ServerRole.AnonymousAdmin.ServerRoleId, ServerRole.AnonymousRegular.ServerRoleId }.Contains(roleId)
                || ServerRole.All.All(a => a.ServerRoleId != roleId))
            {
                return;
            }

            // Always uses the global scope, even with multitenancy enabled, so the default role
            // applies server-wide.
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

            updater.SetPermissionsDefaultServerRoleId(roleId);

            await updater.CommitAsync(CancellationToken.None);
        }

        [Authorize]
        [HttpGet]
        [Route("getPasswordPolicy")]
        public async Task<PasswordPolicyViewModel> GetPasswordPolicy(CancellationToken cancellationToken)
        {
            // Reading the policy needs the same EditServerRoles permission that saving it does.
            await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles, cancellationToken);

            var queryAppSettings = _globalAppSettings.GetSnapshot();

            return PasswordPolicyViewModel.CreateFromSettings(queryAppSettings);
        }

        [Authorize]
        [HttpPost]
        [Route("savePasswordPolicy")]
        public async Task SavePasswordPolicy(int minPasswordLength, int minPasswordCharacterGroups)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed))
            {
                return;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditServerRoles);

            // The length must be 6 to 99. For example, 5 or 100 returns without saving anything.
            // minPasswordCharacterGroups is checked only against an upper bound of 4.
            if (minPasswordLength is < 6 or > 99 || minPasswordCharacterGroups > 4)
            {
                return;
            }

            // Like the default role, the password policy is always written in the global scope.
            using var updater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

            updater.SetPasswordPolicyMinLength(minPasswordLength);
            updater.SetPasswordPolicyMinCharacterGroups(minPasswordCharacterGroups);

            await updater.CommitAsync(CancellationToken.None);
        }
        
        // 1. load current custom work time settings
        // 2. apply received custom work times
        // 3. save custom work times to db
        private List<CustomWorkTimeSettings> ModifyCustomWorkTimes(
            Server.Settings.CustomWorkTimeSettingsDto[] userWorkTimeSettings,
            IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            // This list is changed in place: entries are updated, appended and removed, and the
            // same list is returned for saving.
            var customWorkTimeSettingsToUpdate = settingsSnapshot.GetWorkTimeCustomWorkTime();
            
            if (userWorkTimeSettings != null && userWorkTimeSettings.Length > 0)
            {
                // Each posted DTO updates the entry with the same OwnerId, or adds a new one.
                userWorkTimeSettings.Each(d =>
                                          {
                                              SetCustomWorkTime(
                                                  d.OwnerId,
                                                  d.RequiredPresenceType,
                                                  d.RequiredPresenceFrom,
                                                  d.RequiredPresenceTo,
                                                  d.ExpectedUserWorkHours,
                                                  d.ExpectedUserWorkHoursType,
                                                  customWorkTimeSettingsToUpdate
                                              );
                                          }
                                         );
            }
            
            // remove the rest as it was probably moved to different user group
            var customWorkTimeSettingsToRemove = customWorkTimeSettingsToUpdate.Where(f => userWorkTimeSettings == null || !userWorkTimeSettings.Select(g => g.OwnerId).Contains(f.OwnerId)).ToArray();
            customWorkTimeSettingsToUpdate.RemoveRange(customWorkTimeSettingsToRemove);
            
            
            return customWorkTimeSettingsToUpdate;
        }
        
        private void SetCustomWorkTime(
            int ownerId,
            CustomWorkTimeSettingsType requiredPresenceType,
            TimeSpan? requiredPresenceFrom,
            TimeSpan? requiredPresenceTo,
            double? expectedUserWorkHours,
            CustomWorkTimeSettingsType expectedUserWorkHoursType,
            List<CustomWorkTimeSettings> customWorkTimeSettings)
        {
            // SingleOrDefault throws if the list already holds two entries for the same owner.
            // When no entry matches, a fresh one is built.
            var customWorkTimeSetting = customWorkTimeSettings.SingleOrDefault(r => r.OwnerId == ownerId) ?? new CustomWorkTimeSettings();

            // Same clears the override to null, meaning the global setting applies. Own enables it
            // with the posted hours. Any other type stores it as disabled with null hours.
            if (expectedUserWorkHoursType != CustomWorkTimeSettingsType.Same)
            {
                customWorkTimeSetting.ExpectedWorkHours = new NullableExpectedWorkHoursSettings
                {
                    Enabled = expectedUserWorkHoursType == CustomWorkTimeSettingsType.Own,
                    Hours = expectedUserWorkHoursType == CustomWorkTimeSettingsType.Own ? expectedUserWorkHours : null,     // @sync: NullableExpectedWorkHoursSettings.GetSnapshot
                };
            }
            else
            {
                customWorkTimeSetting.ExpectedWorkHours = null;
            }
            
            // Required presence follows the same three-way rule. With Own, the posted from and to
            // times are copied, and they may be null.
            if (requiredPresenceType != CustomWorkTimeSettingsType.Same)
            {
                customWorkTimeSetting.RequiredPresence = new NullableRequiredPresenceSettings
                {
                    Enabled = requiredPresenceType == CustomWorkTimeSettingsType.Own,
                    StartTimeOfDay = requiredPresenceType == CustomWorkTimeSettingsType.Own ? requiredPresenceFrom : null,     // @sync: NullableRequiredPresenceSettings.GetSnapshot
                    EndTimeOfDay = requiredPresenceType == CustomWorkTimeSettingsType.Own ? requiredPresenceTo : null,     // @sync: NullableRequiredPresenceSettings.GetSnapshot
                };

            }
            else
            {
                customWorkTimeSetting.RequiredPresence = null;
            }


            // An entry that isn't in the list yet is recognized by OwnerId <= 0. It gets the owner
            // id and is appended. An entry that was found is already in the list and has been
            // changed in place.
            if (customWorkTimeSetting.OwnerId <= 0)
            {
                customWorkTimeSetting.OwnerId = ownerId;
                customWorkTimeSettings.Add(customWorkTimeSetting);
            }
        }

        [Authorize]
        [HttpPost]
        [Route("setNoDataModalClosed")]
        public async Task SetNoDataModalClosed()
        {
            // No ModifyNotAllowed check or operation assertion here, and the updater comes from
            // GetUpdaterAsync rather than the global scope. CommitAsync is called without a token.
            using var updater = await _globalAppSettings.GetUpdaterAsync();
            updater.SetNoDataModalClosed();
            await updater.CommitAsync();
        }

        [Authorize]
        [HttpPost]
        [Route("setDayViewSettings")]
        public async Task SetDayViewSettings([FromBody] DayViewSettings dayViewSettings)
        {
            using var updater = await _globalAppSettings.GetUpdaterAsync();
            updater.SetDayViewSettings(dayViewSettings);
            await updater.CommitAsync();
        }

    }
}
