using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>The test mail of the mailing settings: it says the server can send mail, with a link to the server.</summary>
public class MailTestTemplateViewModel : IMailTemplateViewModel
{
	public string ServerUrl { get; set; }

	public string Subject { get; set; }

	public Translation Translation { get; set; }

	/// <summary>
	/// Name of the Razor view rendered for this model; it must match the view's name.
	/// </summary>
	public string TemplateName { get; } = "MailTestTemplate";
}
