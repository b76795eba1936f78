using System.Runtime.Serialization;

namespace Oblatix.ManicTime.Shared.ErrorReports;

/// <summary>An error report for the maker's error-report service, sent as XML (DataContract).</summary>
[DataContract(Namespace = "")]
public class ErrorReport
{
	/// <summary>The application and its version ("S1.0.0" for the server).</summary>
	[DataMember]
	public string Application { get; set; } = "";

	[DataMember]
	public string? SystemInfo { get; set; }

	/// <summary>
	/// Filled by SharedErrorReportFactory; the null! default only silences the nullable check.
	/// </summary>
	[DataMember]
	public Error Error { get; set; } = null!;

	[DataMember]
	public string? Log { get; set; }

	/// <summary>Where the reporter can be answered, if given.</summary>
	[DataMember]
	public string? Email { get; set; }

	[DataMember]
	public string? Comment { get; set; }
}
