namespace Oblatix.ManicTime.Server.Protocol.DTO.Client;

/// <summary>The period a client report covers: <see cref="LastDays"/> is the last <c>LastNDays</c> days.</summary>
internal enum ClientReportType
{
	/// <summary>
	/// The only member and the enum's default value (0).
	/// </summary>
	LastDays,
}
