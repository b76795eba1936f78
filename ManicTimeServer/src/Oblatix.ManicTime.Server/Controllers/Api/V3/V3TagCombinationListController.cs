/*
 * Exposes GET and POST on api/tagCombinationList to authenticated callers and passes both straight
 * to TagCombinationListControllerHelper, which does the work and builds the response. GET forwards
 * the optional getAll flag, the current HttpContext and the cancellation token, while POST
 * forwards only the body-bound resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Resources.V3;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3
{
    [Route("api/tagCombinationList")]
    [Authorize]
    public class V3TagCombinationListController : Controller
    {
        private readonly TagCombinationListControllerHelper _combinationListControllerHelper;

        public V3TagCombinationListController(TagCombinationListControllerHelper combinationListControllerHelper)
        {
            _combinationListControllerHelper = combinationListControllerHelper;
        }

        [HttpGet]
        [ApiVersion(3)]
        public async Task<IActionResult> Get(bool? getAll, CancellationToken cancellationToken)
        {
            return await _combinationListControllerHelper.GetTagCombinationListAsync(getAll, HttpContext, cancellationToken);
        }

        [HttpPost]
        [ApiVersion(3)]
        public async Task<IActionResult> Post([FromBody]V3TagCombinationListResource tagCombinationList)
        {
            // No cancellation token is passed on, so a client disconnect does not cancel the save.
            return await _combinationListControllerHelper.SetTagCombinationListAsync(tagCombinationList);
        }
    }
}
