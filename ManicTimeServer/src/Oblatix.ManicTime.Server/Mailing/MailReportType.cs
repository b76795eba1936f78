namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The period an e-mail report covers: the last week, month or year (<see cref="MailPeriod"/>).</summary>
public enum MailReportType
{
	/// <summary>
	/// Values follow declaration order: Weekly is 0, Monthly 1, Annual 2.
	/// </summary>
	Weekly,
	Monthly,
	Annual
}
