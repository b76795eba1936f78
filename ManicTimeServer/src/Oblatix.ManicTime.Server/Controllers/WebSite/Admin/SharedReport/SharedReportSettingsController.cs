/*
 * Serves the admin UI's shared-report settings: list, fetch, create or update, delete, and reset
 * the hash of reports kept in SharedReportsDatabase. Every action first asserts the
 * EditSharedReportsSettings permission. The mutating actions then return quietly if the caller
 * also holds ModifyNotAllowed. When multitenancy is enabled, reports are scoped to an owner, the
 * current user's id as a string. That scope applies when listing and, through
 * CanAccessReportAsync, before any single report is read or changed. Results are mapped into
 * SharedReportSettingsViewModel for the client.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Tags;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.SharedReport
{
    [Route("ui-api/sharedReportSettings")]
    public class SharedReportSettingsController : Controller
    {
        private readonly SharedReportsDatabase _sharedReportsDatabase;
        private readonly IAuthorizer _authorizer;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly RequestStore _requestStore;

        public SharedReportSettingsController(SharedReportsDatabase sharedReportsDatabase, IAuthorizer authorizer, 
            IMultitenancySettings multitenancySettings, RequestStore requestStore)
        {
            _sharedReportsDatabase = sharedReportsDatabase;
            _authorizer = authorizer;
            _multitenancySettings = multitenancySettings;
            _requestStore = requestStore;
        }
        
        [HttpGet, Route("getAll"), Authorize]
        public async Task<SharedReportSettingsViewModel[]> GetAll(CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, cancellationToken);

            // With multitenancy on, only the current user's own reports are listed; otherwise
            // every stored report is returned.
            var sharedReports = _multitenancySettings.Enabled
                ? await _sharedReportsDatabase.GetSharedReportByOwnerAsync(_requestStore.User.UserId.ToString(), cancellationToken)
                : await _sharedReportsDatabase.GetSharedReportsAsync(cancellationToken);

            // BillableFilterType is stored as an int and cast to the enum for the view model.
            return sharedReports.Select(a => new SharedReportSettingsViewModel(a.Id, a.Name, a.Hash, a.TagCombinations, (TagLabelFilterType) a.BillableFilterType)).ToArray();
        }

        [HttpGet, Route("get"), Authorize]
        public async Task<SharedReportSettingsViewModel> Get(int id, CancellationToken cancellationToken)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, cancellationToken);

            var report = await _sharedReportsDatabase.GetSharedReportAsync(id, cancellationToken);
            
            // The lookup above runs before this check. Even so, id 0 means a new report and always
            // yields a blank view model, whatever the lookup returned.
            if (id == 0)
            {
                return new SharedReportSettingsViewModel();
            }

            // A missing report and one owned by another user both yield null, so the client cannot
            // tell them apart.
            if (report == null || !await CanAccessReportAsync(id, cancellationToken))
            {
                return null;
            }

            return new SharedReportSettingsViewModel(report.Id, report.Name, report.Hash, report.TagCombinations, (TagLabelFilterType) report.BillableFilterType);
        }

        [HttpPost, Authorize, Route("edit")]
        public async Task Edit(int? id, string name, string tagCombinations, int billableFilterType)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, CancellationToken.None);
            // A caller with ModifyNotAllowed passes the permission assertion, but the edit is
            // dropped without any error.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            {
                return;
            }

            // An empty name or an empty tag list ends the request without saving and without
            // saying why.
            if (string.IsNullOrEmpty(name)) return;
            if (string.IsNullOrEmpty(tagCombinations)) return;

            // Each input line is one tag combination. A line is kept only if all of its single
            // tags are valid, and it is then rewritten from the single tags TagUtil returns,
            // joined by ", ". Duplicates are removed after that rewrite, so the lines "a, b", "a,
            // b" and one line with an invalid tag end up as a single entry.
            var parsedTagCombinations = tagCombinations.SplitIntoLines(StringSplitOptions.None)
                .Where(a => TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a).All(TagUtil.IsValidTag))
                .Select(a => string.Join(", ", TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(a)))
                .Distinct()
                .ToArray();

            // A null or zero id creates a new report. Its owner is the current user under
            // multitenancy and null otherwise.
            if (!id.HasValue || id == 0)
            {
                await _sharedReportsDatabase.SaveSharedReportAsync(SharedReports.SharedReport.CreateNew(_multitenancySettings.Enabled ? _requestStore.User.UserId.ToString() : null, name, parsedTagCombinations, billableFilterType), CancellationToken.None);
            }
            else
            {
                // Ownership is checked before loading, so under multitenancy a user cannot
                // overwrite another user's report.
                if (!await CanAccessReportAsync(id.Value, CancellationToken.None)) return;

                var existingReport = await _sharedReportsDatabase.GetSharedReportAsync(id.Value, CancellationToken.None);
                
                existingReport?.Update(name, parsedTagCombinations, billableFilterType);

                await _sharedReportsDatabase.SaveSharedReportAsync(existingReport, CancellationToken.None);
            }
        }

        [HttpPost, Authorize, Route("delete")]
        public async Task Delete(int id)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, CancellationToken.None);
            // Same quiet refusal for ModifyNotAllowed as in Edit; the ownership check below then
            // limits deletion to the user's own reports.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
            return;

            if (!await CanAccessReportAsync(id, CancellationToken.None)) return;

            await _sharedReportsDatabase.DeleteSharedReportAsync(id, CancellationToken.None);
        }

        [HttpPost, Authorize, Route("reset")]
        public async Task Reset(int id)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditSharedReportsSettings, CancellationToken.None);

            // Resetting follows the same order as Edit and Delete: permission assertion, quiet
            // ModifyNotAllowed exit, then the ownership check.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None)) return;

            if (!await CanAccessReportAsync(id, CancellationToken.None)) return;

            var report = await _sharedReportsDatabase.GetSharedReportAsync(id, CancellationToken.None);
            if (report == null) return;

            // Only the hash changes here; the name, tags and filter type stay as loaded.
            report.ResetHash();

            await _sharedReportsDatabase.SaveSharedReportAsync(report, CancellationToken.None);
        }

        /// <summary>
        /// Without multitenancy every id passes, even one with no stored report. With it, the id
        /// must be among the current user's own reports, which are all fetched on each check.
        /// </summary>
        private async Task<bool> CanAccessReportAsync(int id, CancellationToken cancellationToken)
        {
            if (!_multitenancySettings.Enabled) return true;

            var ownReports = await _sharedReportsDatabase.GetSharedReportByOwnerAsync(_requestStore.User.UserId.ToString(), cancellationToken);
            return ownReports.Any(a => a.Id == id);
        }
    }

    /// <summary>
    /// Shape sent to the admin UI. The parameterless constructor gives the blank model that Get
    /// returns for id 0.
    /// </summary>
    public class SharedReportSettingsViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public string[] TagCombinations { get; set; }
        public TagLabelFilterType BillableFilterType { get; set; }

        public SharedReportSettingsViewModel()
        {
        }

        public SharedReportSettingsViewModel(int id, string name, string hash, string[] tagCombinations, TagLabelFilterType billableFilterType)
        {
            Id = id;
            Name = name;
            Hash = hash;
            TagCombinations = tagCombinations;
            BillableFilterType = billableFilterType;
        }
    }
}
