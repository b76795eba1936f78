namespace Oblatix.ManicTime.Shared;

/// <summary>A cache that can be switched off, so that every read goes to the source.</summary>
public interface ICacheThingsAsync
{
	/// <summary>
	/// False switches caching off, and true switches it back on.
	/// </summary>
	Task EnableCacheAsync(bool enabled, CancellationToken cancellationToken);
}
