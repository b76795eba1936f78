namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Resources are looked up in MainAssembly.Current, and a missing one throws
/// InvalidOperationException.
/// </summary>
public static class ResourceHelper
{
	/// <summary>The text of a resource embedded in the main assembly, by its full manifest name.</summary>
	public static string GetStringResourceByFullName(string fullName)
	{
		using Stream stream = MainAssembly.Current.GetManifestResourceStream(fullName)
			?? throw new InvalidOperationException("Resource not found: " + fullName);
		// StreamReader reads UTF-8 unless a byte order mark says otherwise.
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}
}
