/*
 * Builds a RangeService from the work-free days read at call time, so each call sees the current
 * list. A null result from the work-free service yields an empty list rather than null.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    public class RangeServiceProvider
    {
        private readonly WorkFreeDaysService _workFreeDaysService;

        public RangeServiceProvider(WorkFreeDaysService workFreeDaysService)
        {
            _workFreeDaysService = workFreeDaysService;
        }

        public async Task<RangeService> CreateAsync(CancellationToken cancellationToken)
        {
            var workFreeDays = await _workFreeDaysService.GetAsync(cancellationToken).ConfigureAwait(false);

            var workFreeDates = workFreeDays?.Select(a => a.Date.ToDate()).ToArray();

            return new RangeService(workFreeDates ?? System.Array.Empty<Date>());
        }
    }
}
