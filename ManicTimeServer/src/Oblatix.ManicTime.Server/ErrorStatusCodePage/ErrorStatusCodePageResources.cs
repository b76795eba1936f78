/*
 * Loads the embedded Error.html resource from this class's namespace once, when the class is first
 * used.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ErrorStatusCodePage
{
    public static class ErrorStatusCodePageResources
    {
        public static readonly string Error = ResourceHelper.GetStringResourceByFullName($"{typeof(ErrorStatusCodePageResources).Namespace}.Error.html");
    }
}
