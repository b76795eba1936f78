/*
 * Builds the model for a periodic report mail. The long-lived part holds the report services, the
 * team, tag, work-summary and user stores, and the global settings. Each BuildAsync call wraps
 * these, a fresh settings snapshot, and the call's translation, report type, team and subject
 * template into a new MailTemplateViewModelBuilderInstance, then returns what that instance's
 * BuildAsync produces.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Tags;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Mailing
{
    /// <summary>
    /// MailingModule registers this per lifetime scope, so the injected services are shared by all
    /// builds in one scope.
    /// </summary>
    public class MailTemplateViewModelInstanceBuilder
    {
	    private readonly Controllers.WebSite.Reports.Analytics.Usage.TopGroupsReportService _topGroupsReportService;
        private readonly Controllers.WebSite.Reports.Analytics.AnalyticsService _analyticsService;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly TeamDatabase _teamDatabase;
        private readonly TagReports _tagReports;
        private readonly Shared.AppSettings.GlobalAppSettings _globalAppSettings;
        private readonly DayWorkSummaryReader _dayWorkSummaryReader;
        private readonly IUserDatabase _userDatabase;

	    public MailTemplateViewModelInstanceBuilder(
            Controllers.WebSite.Reports.Analytics.Usage.TopGroupsReportService topGroupsReportService,
            Controllers.WebSite.Reports.Analytics.AnalyticsService analyticsService,
            RangeServiceProvider rangeServiceProvider,
            TeamDatabase teamDatabase,
            TagReports tagReports,
            Shared.AppSettings.GlobalAppSettings globalAppSettings,
            DayWorkSummaryReader dayWorkSummaryReader,
            IUserDatabase userDatabase
        )
	    {
	        _topGroupsReportService = topGroupsReportService;
	        _analyticsService = analyticsService;
	        _rangeServiceProvider = rangeServiceProvider;
	        _teamDatabase = teamDatabase;
            _tagReports = tagReports;
	        _globalAppSettings = globalAppSettings;
	        _dayWorkSummaryReader = dayWorkSummaryReader;
	        _userDatabase = userDatabase;
	    }

		/// <summary>
		/// currentDate and forceCurrentPeriod go only to the instance's build call, while the other
		/// arguments fix the instance's setup.
		/// </summary>
		public async Task<MailTemplateViewModel> BuildAsync(
            DateTime currentDate, 
            MailReportType reportType, 
            int? teamId, 
            bool forceCurrentPeriod, 
            string subjectTemplate, 
            Translation translation,
            CancellationToken cancellationToken)
        {
            // A new instance per call keeps one mail's report type, team and translation apart
            // from another's, and GetSnapshot is read here so each mail uses the settings current
            // when it is built.
            var builder = new MailTemplateViewModelBuilderInstance(
                _topGroupsReportService,
                _analyticsService,
                _rangeServiceProvider,
                _teamDatabase,
                _tagReports,
                _globalAppSettings.GetSnapshot(),
                translation,
                reportType,
                teamId,
                subjectTemplate,
                _dayWorkSummaryReader,
                _userDatabase);

            // ConfigureAwait(false) lets the continuation run without the caller's synchronization
            // context.
            return await builder.BuildAsync(currentDate, forceCurrentPeriod, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
