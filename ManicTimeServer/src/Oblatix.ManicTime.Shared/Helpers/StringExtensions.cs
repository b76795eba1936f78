namespace Oblatix.ManicTime.Shared.Helpers;

public static class StringExtensions
{
	/// <summary>"EditTeams" becomes "editTeams".</summary>
	public static string ToCamelCase(this string value)
	{
		// Only the first character changes: "URLPath" becomes "uRLPath". Null and empty come back
		// as they are.
		return string.IsNullOrEmpty(value) || char.IsLower(value[0]) ? value : char.ToLowerInvariant(value[0]) + value[1..];
	}

	public static bool EqualsIgnoringCase(this string? value, string? other)
	{
		return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>The lines of a text (separated by "\r\n", "\n" or "\r").</summary>
	public static string[] SplitIntoLines(this string value, StringSplitOptions options = StringSplitOptions.None)
	{
		// "\r\n" is listed first so it splits once, rather than leaving an empty line between "\r"
		// and "\n".
		return value.Split(new[] { "\r\n", "\n", "\r" }, options);
	}

	/// <summary>Splits at the last <paramref name="separator"/>: "a;b;c" gives ("a;b", "c").</summary>
	public static (string, string) SplitLast(this string value, string separator)
	{
		// Ordinal match. "a;" gives ("a", ""), and a value without the separator throws.
		var index = value.LastIndexOf(separator, StringComparison.Ordinal);
		if (index < 0)
		{
			throw new FormatException($"'{value}' has no '{separator}'.");
		}

		return (value[..index], value[(index + separator.Length)..]);
	}
}
