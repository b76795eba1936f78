namespace Oblatix.ManicTime.Server.ErrorReports;

/// <summary>Error reports of the web UI: what the browser sends to the maker's error-report service.</summary>
public interface IErrorReportService
{
	/// <summary>
	/// Returns what to send; it does not send the report itself.
	/// </summary>
	SendErrorReportDetails Save(string emailAddress, string comment, string errorDetails);
}
