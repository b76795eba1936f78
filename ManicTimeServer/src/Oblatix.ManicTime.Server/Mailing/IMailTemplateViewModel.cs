namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The model of a mail: the view that renders its HTML body ("/Views/{TemplateName}.cshtml") and its subject.</summary>
public interface IMailTemplateViewModel
{
	/// <summary>
	/// Resolved as "/Views/{TemplateName}.cshtml".
	/// </summary>
	string TemplateName { get; }

	string Subject { get; }
}
