/*
 * Handles error reports sent from the browser. Save writes the details to the application log and
 * returns what is needed to send a report, but does not send it. The payload is an ErrorReport
 * built by the shared factory with a Javascript-typed error. It is serialized to XML with
 * DataContractSerializer and paired with the report service's save URL and the XML media type.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ErrorReports;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Server.ErrorReports
{
    public class ErrorReportService : IErrorReportService
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public ErrorReportService(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public SendErrorReportDetails Save(string emailAddress, string comment, string errorDetails)
        {
            ApplicationLog.WriteError("Javascript error: " + errorDetails);
            return CreateErrorReportDetails(emailAddress, comment, errorDetails);
        }

        private SendErrorReportDetails CreateErrorReportDetails(string emailAddress, string comment, string errorDetails)
        {
            var url = Shared.ServiceUrls.ErrorReportService + "/save";
            return new SendErrorReportDetails
            {
                Url = url,
                ContentType = MediaTypes.ApplicationXml,
                Content = CreateErrorContent(emailAddress, comment, errorDetails)
            };
        }

        private string CreateErrorContent(string emailAddress, string comment, string errorDetails)
        {
            // The application field is the current version string with S in front.
            var application = "S" + Shared.SystemInformation.SystemInfo.Current.ApplicationVersionString;
            var error = CreateError(errorDetails);
            // Only the application, error, email address and comment are supplied; the other
            // arguments are passed as null.
            var errorReport = Shared.ErrorReports.SharedErrorReportFactory.Create(application, null, error, null, emailAddress, comment);
            return Serialize(errorReport);
        }

        private string Serialize(ErrorReport errorReport)
        {
            // Serializes into memory, then decodes the bytes as UTF-8 to return the XML as a
            // string.
            using (var ms = new MemoryStream())
            {
                var serializer = new DataContractSerializer(typeof(ErrorReport));
                serializer.WriteObject(ms, errorReport);
                return new UTF8Encoding(false).GetString(ms.ToArray());
            }
        }

        private Error CreateError(string errorDetails)
        {
            return new Error
            {
                ErrorType = "Javascript",
                Message = errorDetails
            };
        }
    }
}
