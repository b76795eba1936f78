/*
 * Four ways to settle a tag conflict, from asking to overwriting.
 */
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public enum TagConflictStrategy
    {
        Ask = 0,
        DoubleTag = 1,
        FillBlanks = 2,
        Overwrite = 3
    }
}
