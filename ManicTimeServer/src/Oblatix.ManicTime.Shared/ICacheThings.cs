namespace Oblatix.ManicTime.Shared;

/// <summary>A service that keeps things in memory (the synchronous kin of <see cref="ICacheThingsAsync"/>).</summary>
public interface ICacheThings
{
}
