/*
 * Two default category types, productive and unproductive, numbered from one.
 */
namespace Oblatix.ManicTime.Server.Categories
{
    public enum DefaultCategoryType
    {
        Productive = 1,
        Unproductive = 2
    }
}
