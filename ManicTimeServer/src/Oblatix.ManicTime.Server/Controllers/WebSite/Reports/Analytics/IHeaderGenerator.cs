/*
 * A generic contract whose only member is a settable array of title strings.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    public interface IHeaderGenerator<in T>
    {
        string[] Titles { get; set; }
    }
}
