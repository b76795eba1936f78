/*
 * Builds absolute API URLs by appending fixed path segments, plus any caller-supplied ids or
 * timeline keys, to "/api/" and resolving the result through UrlHelper. Every public method goes
 * through CreateUri, which can append query placeholders of the form name={name}. Only
 * TimelineUpdatedActivities fills those placeholders with actual values.
 */
namespace Oblatix.ManicTime.Server.Links
{
    using System;
    using System.Linq;
    using System.Xml;
    using Oblatix.ManicTime.Server.Web;
    using Oblatix.ManicTime.Shared;

    public class Uris : IUris
    {
        private readonly UrlHelper _urlHelper;

        public Uris(UrlHelper urlHelper)
        {
            _urlHelper = urlHelper;
        }

        public string Home()
        {
            // An empty segment yields the bare "/api/" root URL.
            return CreateUri("");
        }

        public string Timelines()
        {
            return CreateUri("timelines");
        }

        public string Token()
        {
            return CreateUri("token");
        }

        public string Environments()
        {
            return CreateUri("environments");
        }

        public string Environment(string environmentId)
        {
            return CreateUri("environments/" + environmentId);
        }

        public string Screenshots()
        {
            return CreateUri("screenshots");
        }

        public string ScreenshotsEnvironment(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId);
        }

        public string ScreenshotsByQuery(string environmentId)
        {
            return CreateUri("screenshots/" + environmentId + "/byquery");
        }

        public string Timeline(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey);
        }

        public string TimelineChanges(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/changes");
        }

        public string TimelineActivities(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/activities");
        }

        public string TimelineActivityUpdates(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/activityupdates");
        }

        public string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp)
        {
            // A null updatedAfterTimestamp drops that query parameter entirely rather than sending
            // it empty, so the URL carries only fromTime and toTime.
            var uri = updatedAfterTimestamp == null
                          ? CreateUri("timelines/" + timelineKey + "/activities", "fromTime", "toTime")
                          : CreateUri("timelines/" + timelineKey + "/activities", "fromTime", "toTime", "updatedAfterTimestamp");
            // Times are written in XML Schema format with no time zone suffix. The final Replace
            // does nothing when the timestamp placeholder was never emitted.
            return uri.Replace("{fromTime}", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified)).Replace(
                "{toTime}", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified)).Replace(
                "{updatedAfterTimestamp}", updatedAfterTimestamp?.Format() ?? "");
        }

        public string TimelineProperties(string timelineKey)
        {
            return CreateUri("timelines/" + timelineKey + "/properties");
        }

        public string TagCombinationList()
        {
            return CreateUri("tagcombinationlist");
        }

        public string ClientState()
        {
            return CreateUri("clientState");
        }

        public string ClientSettings()
        {
            return CreateUri("clientSettings");
        }

        /// <summary>
        /// Query placeholders go after the absolute URL, so the path passed to UrlHelper never
        /// contains a query string.
        /// </summary>
        private string CreateUri(string pathAfterBase, params string[] @params)
        {
            return _urlHelper.GetAbsoluteUrl("/api/" + pathAfterBase) + CreateParameters(@params);
        }

        private static string CreateParameters(string[] @params)
        {
            // With no parameters nothing is appended, so plain path URLs end without a trailing
            // "?".
            if (@params == null || @params.Length == 0)
            {
                return string.Empty;
            }

            // Doubled braces in the format string emit literal braces, so ["fromTime", "toTime"]
            // gives "?fromTime={fromTime}&toTime={toTime}".
            return "?" + string.Join("&", @params.Select(o => string.Format("{0}={{{0}}}", o)).ToArray());
        }
    }
}
