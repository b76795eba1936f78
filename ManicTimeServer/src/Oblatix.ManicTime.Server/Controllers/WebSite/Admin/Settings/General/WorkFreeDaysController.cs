/*
 * Serves the admin settings API under ui-api/workFreeDays and defines view models for the general
 * settings pages. Each controller action asserts EditWorktimeSettings before doing any work. All
 * actions except Get first check ModifyNotAllowed and bail out early, each with its own kind of
 * result. Saved work-free days are read and written through WorkFreeDaysService, holidays and
 * country lists come from WorkFreeDaysHttpClient, and the chosen country lives in
 * GlobalAppSettings, in tenant scope when multitenancy is enabled and global scope otherwise.
 * Dates always leave as strings in WorkFreeDayDateFormat under the invariant culture, so the
 * server's own culture never changes the output.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Settings.General;
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General
{
    public class LanguageModel
    {
        public string? ShortName { get; init; }
        public string? LongName { get; init; }
    }

    public class LanguagesEnumerator
    {
        private readonly TranslationService _translationService;
        private readonly ILogger<LanguagesEnumerator> _logger;

        public LanguagesEnumerator(TranslationService translationService, ILogger<LanguagesEnumerator> logger)
        {
            _translationService = translationService;
            _logger = logger;
        }
        /// <summary>
        /// Resolves each language name from the translation service to a CultureInfo, drops names
        /// that fail to resolve, and sorts by English name, so "de" and "fr" come back as French
        /// before German.
        /// </summary>
        public LanguageModel[] GetAllLanguages()
        {
            return _translationService
                .GetLanguages()
                .Select(GetCultureInfo)
                .Where(a => a != null)
                .Select(a => new LanguageModel
                {
                    ShortName = a!.Name,
                    LongName = a.EnglishName
                })
                .OrderBy(a => a.LongName)
                .ToArray();
        }

        /// <summary>
        /// CultureInfo.GetCultureInfo throws for unknown names; catching here logs the name and
        /// turns it into null, so one bad entry is skipped instead of failing the whole list.
        /// </summary>
        private CultureInfo? GetCultureInfo(string cultureName)
        {
            try
            {
                return CultureInfo.GetCultureInfo(cultureName);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Culture for file '" + cultureName + "' not found.");
                return null;
            }
        }
    }
    public class PasswordPolicyViewModel
    {
        public int MinPasswordLength { get; }
        public int MinPasswordCharacterGroups { get; }

        public PasswordPolicyViewModel(int minPasswordLength, int minPasswordCharacterGroups)
        {
            MinPasswordLength = minPasswordLength;
            MinPasswordCharacterGroups = minPasswordCharacterGroups;
        }

        /// <summary>
        /// Both limits are read from the snapshot at call time, so the view model reflects the
        /// settings as of that snapshot only.
        /// </summary>
        public static PasswordPolicyViewModel CreateFromSettings(IGlobalAppSettingsSnapshot settingsSnapshot)
        {
            return new PasswordPolicyViewModel(settingsSnapshot.GetPasswordPolicyMinLength(), settingsSnapshot.GetPasswordPolicyMinCharacterGroups());
        }
    }
    public class ServerSettingsViewModel
    {
        public bool IsServerUrlEditable { get; set; }
        public string? ServerUrl { get; set; }

    }
    [Route("ui-api/workFreeDays")]
    public class WorkFreeDaysController : Controller
    {
        private readonly IAuthorizer _authorizer;
        private readonly WorkFreeDaysHttpClient _workFreeDaysHttpClient;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly WorkFreeDaysService _workFreeDaysService;

        public WorkFreeDaysController(
            IAuthorizer authorizer,
            WorkFreeDaysHttpClient workFreeDaysHttpClient,
            GlobalAppSettings globalAppSettings,
            IMultitenancySettings multitenancySettings,
            WorkFreeDaysService workFreeDaysService
        )
        {
            _authorizer = authorizer;
            _workFreeDaysHttpClient = workFreeDaysHttpClient;
            _globalAppSettings = globalAppSettings;
            _multitenancySettings = multitenancySettings;
            _workFreeDaysService = workFreeDaysService;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<object> Get(CancellationToken cancellationToken)
        {
            // Unlike the other actions, Get has no ModifyNotAllowed check, so those callers can
            // still read the list once this assertion passes.
            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings, cancellationToken);
            return new WorkFreeDaysViewModel
            {
                WorkFreeDays = (await _workFreeDaysService.GetAsync(cancellationToken))?.Select(a =>
                new WorkFreeDayDateStringDto(a.Date.ToString(WorkFreeDaysService.WorkFreeDayDateFormat, CultureInfo.InvariantCulture),
                    a.Name)).ToArray()
            };
        }
        /// <summary>
        /// Save work-free days in the settings
        /// </summary>
        /// <param name="days">List of days (Locale local timestamp format)</param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        [Route("saveWorkFreeDays")]
        public async Task<IActionResult> SaveWorkFreeDays([FromBody]SaveWorkFreeDaysDto? days)
        {
            // A caller authorized for ModifyNotAllowed gets a false result body and nothing is
            // saved; the other actions answer the same case with Forbid or null instead.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            {
                return new ObjectResult(false);
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings, CancellationToken.None);
            try
            {
                // A missing body or missing Days list passes null to the service. Each timestamp
                // is cut to its calendar day by DateOnly.FromDateTime, so a value at 15:30 keeps
                // only its date. None of the writes here are tied to request cancellation.
                await _workFreeDaysService.SaveAsync(
                    days?.Days?.Select(a => new WorkFreeDay(DateOnly.FromDateTime(a.Date), a.Name)).ToArray(),
                    CancellationToken.None);
            }
            catch (FormatException)
            {
                return new StatusCodeResult(StatusCodes.Status400BadRequest);
            }
            return new ObjectResult(true);
        }

        /// <summary>
        /// Save country for work-free days in the settings
        /// </summary>
        /// <param name="country">country code</param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        [Route("saveCountry")]
        public async Task<IActionResult> SaveCountry([FromBody]WorkFreeDaysCountry country)
        {
            // Here the ModifyNotAllowed case returns Forbid, not a false body as in
            // SaveWorkFreeDays.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            {
                return Forbid();
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings, CancellationToken.None);

            // The scope choice must match the one in GetCountries, otherwise the saved country
            // would not be the one read back; the using disposes the updater after the commit.
            using var updater = _multitenancySettings.Enabled ?
                await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false) :
                await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None).ConfigureAwait(false);
            updater.SetWorkTimeWorkFreeDaysApiCountry(country);
            // The country set on the updater is only persisted by this commit.
            await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);

            return Ok();
        }

        /// <summary>
        /// Get work-free days of a country for a year from the API
        /// </summary>
        /// <param name="year">year </param>
        /// <param name="country">country code</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorize]
        [Route("fromapi")]
        public async Task<WorkFreeDayDateStringDto[]?> GetWorkFreeDays(string country, int year, CancellationToken cancellationToken)
        {
            // The ModifyNotAllowed case returns null, which the client receives as an empty
            // result.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            {
                return null;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings, CancellationToken.None);

            // Year and country are passed through unchecked; any validation is left to the HTTP
            // client.
            var result = await _workFreeDaysHttpClient.GetApiWorkFreeDays(year, country, cancellationToken).ConfigureAwait(false);

            // The result is enumerated without a null check, and dates get the same invariant
            // formatting as the saved days in Get.
            return result.Select(a =>
                new WorkFreeDayDateStringDto(a.Date.ToString(WorkFreeDaysService.WorkFreeDayDateFormat, CultureInfo.InvariantCulture), a.Name)).ToArray();
        }

        /// <summary>
        /// Get available countries and the country selected in the settings
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorize]
        [Route("countries")]
        public async Task<WorkFreeDaysCountryViewModel?> GetCountries(CancellationToken cancellationToken)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            {
                return null;
            }

            await _authorizer.AssertAuthorizationAsync(Operation.EditWorktimeSettings, CancellationToken.None);

            var result = await _workFreeDaysHttpClient.GetCountries(cancellationToken).ConfigureAwait(false);
            
            // The selected country is read from the same scope, tenant or global, that SaveCountry
            // writes to.
            var country = (_multitenancySettings.Enabled ?
                _globalAppSettings.GetSnapshot() :
                _globalAppSettings.GetSnapshotForGlobalScope()).GetWorkTimeWorkFreeDaysCountry();

            // Pairs the available countries from the API with the currently selected one so the
            // page can show both.
            return new WorkFreeDaysCountryViewModel(result, country);
        }
    }
    
    public class WorkFreeDaysViewModel
    {
        /// <summary>
        /// Null when the service returned no list.
        /// </summary>
        public WorkFreeDayDateStringDto[]? WorkFreeDays { get; set; }

    }
    public class WorkTimeSettingsViewModel
    {
        public WorkTimeUser[]? Users { get; set; }
        public GeneralSettings? Settings { get; set; }
        public WorkTimeActiveTimeSettings? ActiveTimeSettings { get; set; }
        public WorkTimeCustomWorkTimeSettings[]? CustomWorkTimeSettings { get; set; }
    }
    public class WorkTimeUser
    {
        public string UserId { get; }
        public string Name { get; }
        public string Username { get; }

        public WorkTimeUser(ServerUser user)
        {
            // The user id is sent as a string, whatever its underlying type.
            UserId = user.UserId.ToString();
            Username = user.Username;
            Name = user.DisplayName;
        }
    }

    public class WorkTimeActiveTimeSettings
    {
        public ActiveTimeSource ActiveTimeSource { get; }
        public ActiveTagsType ActiveTagsType { get; }
        public string[]? ActiveTagsList { get; }

        public WorkTimeActiveTimeSettings(ServerActiveTimeSettings settings)
        {
            ActiveTimeSource = settings.Source;
            ActiveTagsType = settings.Type;
            ActiveTagsList = settings.Tags;
        }
    }

    public  class WorkTimeCustomWorkTimeSettings
    {
        public int OwnerId { get; }
        public CustomWorkTimeSettingsOwnerType OwnerType { get; }

        public CustomWorkTimeSettingsType ExpectedUserWorkHoursType { get; }
        public double? ExpectedUserWorkHours { get; }
        public CustomWorkTimeSettingsType RequiredPresenceType { get; }

        public TimeSpan? RequiredPresenceFrom { get; }
        public TimeSpan? RequiredPresenceTo { get; }

        public int? RequiredPresenceFromInSeconds { get; }
        public int? RequiredPresenceToInSeconds { get; }

        public int? ExpectedUserWorkHoursInSeconds { get; }

        /// <summary>
        /// Flattens custom settings for the UI. Each nullable group maps to a type: a null group
        /// gives Same, an enabled group gives Own, and a disabled one gives Disabled. Hours and
        /// presence times are still copied when a group is disabled.
        /// </summary>
        public WorkTimeCustomWorkTimeSettings(CustomWorkTimeSettings settings, DayStartShift dayStartShift)
        {
            OwnerId = settings.OwnerId;
            ExpectedUserWorkHoursType = settings.ExpectedWorkHours is null ? CustomWorkTimeSettingsType.Same : settings.ExpectedWorkHours.Enabled ? CustomWorkTimeSettingsType.Own : CustomWorkTimeSettingsType.Disabled;
            ExpectedUserWorkHours = settings.ExpectedWorkHours?.Hours;
            
            RequiredPresenceType = settings.RequiredPresence is null ? CustomWorkTimeSettingsType.Same : settings.RequiredPresence.Enabled ? CustomWorkTimeSettingsType.Own : CustomWorkTimeSettingsType.Disabled;
            RequiredPresenceFrom = settings.RequiredPresence?.StartTimeOfDay;
            RequiredPresenceTo =  settings.RequiredPresence?.EndTimeOfDay;

            // The start and end times go through separate helpers that both apply the day start
            // shift; each seconds value stays null when its time is absent.
            RequiredPresenceFromInSeconds = RequiredPresenceFrom.HasValue
                ? RequiredPresenceFrom.Value.StartTimeSpanToSecondsWithDayStartShift( dayStartShift )
                : null;

            RequiredPresenceToInSeconds = RequiredPresenceTo.HasValue
                ? RequiredPresenceTo.Value.EndTimeSpanToSecondsWithDayStartShift( dayStartShift )
                : null;

            // Hours become whole seconds, so 7.5 hours gives 27000. Convert.ToInt32 rounds any
            // fractional second to the nearest integer, with halves going to the even neighbour.
            ExpectedUserWorkHoursInSeconds = ExpectedUserWorkHours.HasValue
                ? Convert.ToInt32(TimeSpan.FromHours(ExpectedUserWorkHours.Value).TotalSeconds)
                : null;
        }
    }
}
