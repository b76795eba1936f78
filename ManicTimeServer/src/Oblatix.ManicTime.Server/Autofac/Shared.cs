/*
 * Holds seven process-wide string values, each starting empty, that any code can read or overwrite
 * through this static class.
 */
namespace Oblatix.ManicTime.Server.Autofac;

static class Shared
{
    #region Public definitions
    /// <summary>
    /// The fields are not readonly, so one assignment replaces the value seen everywhere in the
    /// process.
    /// </summary>
    public static string Value1 = string.Empty;
    public static string Value2 = string.Empty;
    public static string Value3 = string.Empty;
    public static string Value4 = string.Empty;
    public static string Value5 = string.Empty;
    public static string Value6 = string.Empty;
    public static string Value7 = string.Empty;
    #endregion

    #region Public methods
    #endregion
}
