/*
 * Model for the set-password mail: its fixed TemplateName picks the template, and callers fill
 * subject, link and type.
 */
namespace Oblatix.ManicTime.Server.Mailing
{
    public class MailSetPasswordTemplateViewModel : IMailTemplateViewModel
    {
        public string Subject { get; set; }
        public string SetPasswordUrl { get; set; }
        public int SetPasswordType { get; set; }
        public string TemplateName { get; } = "MailSetPasswordTemplate";
    }
}
