/*
 * Target URL, content type and body of an error report to be sent.
 */
namespace Oblatix.ManicTime.Server.ErrorReports
{
    public class SendErrorReportDetails
    {
        public string Url { get; set; }
        public string ContentType { get; set; }
        public string Content { get; set; }
    }
}
