using System.Runtime.Serialization;

namespace Oblatix.ManicTime.Shared.ErrorReports;

/// <summary>The error an error report is about.</summary>
[DataContract(Namespace = "")]
public class Error
{
	/// <summary>
	/// Empty rather than null until set.
	/// </summary>
	[DataMember]
	public string ErrorType { get; set; } = "";

	[DataMember]
	public string Message { get; set; } = "";
}
