/*
 * Describes one outgoing HTML mail: sender, reply-to, recipients, subject and attachments.
 */
using System.Net.Mail;

namespace Oblatix.ManicTime.Server.Mailing;

public class Mail
{
    public MailAddress? From { get; set; }
    public MailAddress? ReplyTo { get; set; }
    public List<MailAddress> To { get; }
    public string? Subject { get; set; }
    public string? HtmlContent { get; set; }
    public List<Attachment> Attachments { get; }

    /// <summary>
    /// Both lists start empty and have no setters, so callers fill them in place.
    /// </summary>
    public Mail()
    {
        To = new List<MailAddress>();
        Attachments = new List<Attachment>();
    }
}
