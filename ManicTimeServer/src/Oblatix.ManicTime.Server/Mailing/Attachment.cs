/*
 * Describes one mail attachment: its content id, content type, file name and inline flag.
 */
namespace Oblatix.ManicTime.Server.Mailing;

public class Attachment
{
    public string? ContentId { get; set; }
    public string? ContentType { get; set; }
    public string? FileName { get; set; }
    public bool IsInline { get; set; }
}
