/*
 * Builds an ErrorReport, copying each given value unchanged to the property of the same name.
 */
namespace Oblatix.ManicTime.Shared.ErrorReports;

public static class SharedErrorReportFactory
{
	public static ErrorReport Create(string application, string? systemInfo, Error error, string? log, string? email, string? comment)
	{
		return new ErrorReport
		{
			Application = application,
			SystemInfo = systemInfo,
			Error = error,
			Log = log,
			Email = email,
			Comment = comment
		};
	}
}
