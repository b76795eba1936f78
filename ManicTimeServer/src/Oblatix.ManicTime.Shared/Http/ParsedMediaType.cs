namespace Oblatix.ManicTime.Shared.Http;

/// <summary>
/// A media type as the API reads it: "application/vnd.manictime.v3+json" has <see cref="Version"/> 3 and
/// <see cref="Format"/> "json", "image/png" has no version and format "png".
/// </summary>
public class ParsedMediaType
{
	private const string ManicTimeSubtypePrefix = "vnd.manictime.v";

	private ParsedMediaType(int? version, string format)
	{
		Version = version;
		Format = format;
	}

	/// <summary>The API version a ManicTime media type names; null for other media types.</summary>
	public int? Version { get; }

	/// <summary>The format: the subtype's suffix after "+", else the subtype.</summary>
	public string Format { get; }

	public static ParsedMediaType Parse(string mediaType)
	{
		// Parameters after ';' are dropped and case is ignored:
		// "application/vnd.manictime.v12+json; charset=utf-8" gives version 12 and format "json".
		var subtype = mediaType.Split(';')[0].Trim().ToLowerInvariant();
		subtype = subtype[(subtype.IndexOf('/') + 1)..];
		var suffixStart = subtype.LastIndexOf('+');
		var format = suffixStart < 0 ? subtype : subtype[(suffixStart + 1)..];
		// Without "+" the version runs to the end: "application/vnd.manictime.v2" gives version 2,
		// with the whole subtype as format.
		var versionEnd = suffixStart < 0 ? subtype.Length : suffixStart;
		// A prefix with no number after it, as in "vnd.manictime.vx+json", gives no version rather
		// than failing.
		int? version = subtype.StartsWith(ManicTimeSubtypePrefix, StringComparison.Ordinal)
			&& int.TryParse(subtype[ManicTimeSubtypePrefix.Length..versionEnd], out var value)
				? value
				: null;
		return new ParsedMediaType(version, format);
	}
}
