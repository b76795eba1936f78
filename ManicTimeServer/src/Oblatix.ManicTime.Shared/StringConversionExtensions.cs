using System.Globalization;

namespace Oblatix.ManicTime.Shared;

public static class StringConversionExtensions
{
	/// <summary>The whole number the text holds.</summary>
	public static int AsInt32(this string value)
	{
		// The invariant culture keeps parsing the same on any server culture. A sign and
		// surrounding spaces are allowed. Other text throws FormatException, and too large a
		// number throws OverflowException.
		return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
	}
}
