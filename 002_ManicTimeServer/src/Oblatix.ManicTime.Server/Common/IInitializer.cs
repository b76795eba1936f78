namespace Oblatix.ManicTime.Server.Common;

/// <summary>Registered by <c>StartupModule</c>; nothing calls it.</summary>
public interface IInitializer
{
}
