/*
 * Serves the signed-in user's personal search endpoints. Each action builds a SearchQuery from the
 * user id held in RequestStore plus the request's parameters, then hands it to SearchService to
 * search, export, delete or tag the matching activities. The upper date bound is pushed one day
 * past `to` in every action except a search that supplies maxEndTime. A `to` of day D therefore
 * ends at midnight starting D+1, so the whole of day D is included. Exports are written to a
 * temporary file that is streamed back and removed when that stream closes.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Shared.DataExport;
using Oblatix.ManicTime.Shared.Tagging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

[Authorize]
[Route("ui-api/personal/search")]
public class SearchController : Controller
{
    private readonly RequestStore _requestStore;
    private readonly SearchService _searchService;

    public SearchController(RequestStore requestStore, SearchService searchService)
    {
        _requestStore = requestStore;
        _searchService = searchService;
    }

    [HttpGet]
    [Route("get")]
    public async Task<SearchResultDto> Get(string timelineType, string device, string filter, DateTime from,
        DateTime to, DateTime? maxEndTime, bool waitForReport, int? maxCount = 100,
        CancellationToken cancellationToken = default)
    {
        // With no maxEndTime the end becomes to.AddDays(1), covering the whole `to` day; when
        // maxEndTime is given, `to` is passed unchanged together with it. maxCount defaults to 100
        // when the caller omits it.
        var searchResult = await _searchService.SearchAsync(new SearchQuery(_requestStore.User.UserId, device,
            timelineType, from, maxEndTime == null ? to.AddDays(1) : to, maxEndTime,
            filter, maxCount), waitForReport, cancellationToken).ConfigureAwait(false);

        // Activities are mapped one by one through SearchActivityDto.Create, and the service's
        // NextSearchQuery is passed back to the client unchanged.
        return new SearchResultDto(
            searchResult.Activities.Select(SearchActivityDto.Create).ToArray(), searchResult.NextSearchQuery);
    }

    [HttpGet]
    [Route("timelineTypesAndDevices")]
    public async Task<SearchInitDto> GetTypesAndDevices(CancellationToken cancellationToken)
    {
        // The service returns a three-part tuple that is deconstructed here and copied straight
        // into the response DTO.
        var (typeOptions, deviceOptions, isAdvancedEditor) =
            await _searchService.GetSearchParametersAsync(_requestStore.User.UserId, cancellationToken)
                .ConfigureAwait(false);

        return new SearchInitDto(typeOptions, deviceOptions, isAdvancedEditor);
    }

    [HttpPost]
    [Route("export")]
    public async Task<object> ExportToExcel(string timelineType, string device, string filter, DateTime from,
        DateTime to, string fileName, string exportType, CancellationToken cancellationToken)
    {
        // The name is matched ignoring case; if it does not parse, parsedExportType keeps the
        // enum's default value and the export still runs with it.
        Enum.TryParse(exportType, true, out ExportType parsedExportType);

        // A random file name in the temp folder keeps concurrent exports apart, and only the
        // extension of the client's fileName is kept (none when fileName is null).
        var exportPath = Path.Combine(Path.GetTempPath(),
            Path.GetRandomFileName() + Path.GetExtension(fileName ?? string.Empty));

        await _searchService.ExportAsync(new SearchQuery(_requestStore.User.UserId, device,
            timelineType, from, to.AddDays(1),
            null, filter), parsedExportType, exportPath, cancellationToken).ConfigureAwait(false);

        // DeleteOnClose makes the temporary file disappear once the response has finished reading
        // and closes the stream, so no cleanup step is needed afterwards.
        return File(new FileStream(exportPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
            FileOptions.DeleteOnClose), "application/octet-stream");
    }

    [HttpPost]
    [Route("deleteAll")]
    public async Task<IActionResult> DeleteAll(string timelineType, string device, string filter, DateTime from,
        DateTime to, CancellationToken cancellationToken)
    {
        // Uses the same one-day-widened range as export; 1000 is passed through to DeleteAllAsync
        // unchanged.
        await _searchService.DeleteAllAsync(new SearchQuery(_requestStore.User.UserId, device,
            timelineType, from, to.AddDays(1),
            null, filter), 1000, cancellationToken).ConfigureAwait(false);
        return Ok();
    }

    [HttpPost]
    [Route("tagAllAs")]
    public async Task<IActionResult> TagAllAs(string timelineType, string device, string filter, DateTime from,
        DateTime to, int? activityId, string tagCombination, string notes, bool isBillable, string tagMode,
        CancellationToken cancellationToken)
    {
        // An unrecognised or missing tagMode leaves parsedTagMode at the enum's default value
        // rather than failing the request.
        Enum.TryParse(tagMode, true, out TagMode parsedTagMode);
        await _searchService.TagAllAs(new SearchQuery(_requestStore.User.UserId, device,
            timelineType, from, to.AddDays(1),
            null, filter), activityId, notes, tagCombination, isBillable, parsedTagMode, cancellationToken)
            .ConfigureAwait(false);
        return Ok();
    }
}
