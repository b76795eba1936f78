namespace Oblatix.ManicTime.Shared;

/// <summary>The maker's web services, from the settings ("serviceUrls.errorReportService"), set when the container is built.</summary>
public static class ServiceUrls
{
	/// <summary>The error-report service the web UI sends error reports to ("{url}/save").</summary>
	public static string ErrorReportService { get; internal set; } = "";
}
