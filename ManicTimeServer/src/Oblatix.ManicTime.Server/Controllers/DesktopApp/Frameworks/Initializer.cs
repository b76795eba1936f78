using Oblatix.ManicTime.Server.Common;

namespace Oblatix.ManicTime.Server.Controllers.DesktopApp.Frameworks;

/// <summary>Registered by <c>StartupModule</c> as <see cref="IInitializer"/>; nothing calls it.</summary>
public class Initializer : IInitializer
{
}
