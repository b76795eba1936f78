namespace Oblatix.ManicTime.Server.Common;

/// <summary>Registered by <c>StartupModule</c>.</summary>
public interface IInitializer
{
}
