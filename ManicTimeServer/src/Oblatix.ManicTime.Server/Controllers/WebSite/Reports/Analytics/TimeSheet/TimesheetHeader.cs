/*
 * Describes one header cell: its displayed value and a type label.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    public class TimesheetHeader
    {
        public object Value { get; set; }

        public string Type { get; set; }
    }
}
