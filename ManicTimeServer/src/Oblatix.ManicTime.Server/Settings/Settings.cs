namespace Oblatix.ManicTime.Server.Settings;

/// <summary>Registered by <c>StartupModule</c>; nothing reads it.</summary>
public class Settings
{
}
