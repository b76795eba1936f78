using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.ErrorReports;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.ErrorReports;

/// <summary>A JavaScript error of the web UI: logged, and answered with the report the browser sends to the error-report service.</summary>
[Route("ui-api/errorReport")]
public class ErrorReportController : Controller
{
	private readonly IErrorReportService _errorReportService;

	public ErrorReportController(IErrorReportService errorReportService)
	{
		_errorReportService = errorReportService;
	}

	/// <summary>
	/// Only signed-in users may post. The answer is whatever the error-report service's Save
	/// returns for these three values.
	/// </summary>
	[Authorize]
	[HttpPost("")]
	public SendErrorReportDetails Post(string emailAddress, string comment, string errorDetails)
	{
		return _errorReportService.Save(emailAddress, comment, errorDetails);
	}
}
