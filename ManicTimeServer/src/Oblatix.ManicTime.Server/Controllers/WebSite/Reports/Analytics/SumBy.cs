/*
 * Whether sums are grouped by day or by month.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    public enum SumBy
    {
        Day = 0,
        Month = 1
    }
}
