namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>The readers of the outside sources timelines can have (every registered <see cref="IExternalSourceActivityReader"/>).</summary>
public class TimelineSourceRegistry
{
	private readonly IExternalSourceActivityReader[] _readers;

	public TimelineSourceRegistry(IEnumerable<IExternalSourceActivityReader> readers)
	{
		// The readers are copied once, so they are enumerated only when the registry is built.
		_readers = readers.ToArray();
	}

	/// <summary>The reader of the source; null for a source none reads.</summary>
	public IExternalSourceActivityReader? GetExternalSourceActivityReader(string sourceName)
	{
		// Case is ignored, so "manictime/office365calendar" finds the reader named
		// "ManicTime/Office365Calendar".
		return _readers.FirstOrDefault(a => string.Equals(a.SourceName, sourceName, StringComparison.OrdinalIgnoreCase));
	}
}
