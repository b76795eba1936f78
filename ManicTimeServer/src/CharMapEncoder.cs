/*
 * Turns a string into bytes, one per character, by looking up each upper-cased character in a
 * fixed table; a character not in the table throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CharMapEncoder
{
    /// <summary>
    /// Maps each character of the literal to its index in it, cast to byte.
    /// </summary>
    static readonly Dictionary<char, byte> CharMap = "ʎ".Select((a, c) => new { Char = a, Value = (byte)c }).ToDictionary(a => a.Char, a => a.Value);

    public static byte[] Encode(string text)
    {
        // Null input returns null instead of throwing.
        if (text == null) return null;

        byte[] bytes = new byte[text.Length];
        for (int i = 0; i < bytes.Length; i += 1)
           bytes[i] = Encode(text[i]);
        return bytes;
    }

    static byte Encode(char character)
    {
        byte value;
        // Upper-casing first lets lower-case input match upper-case table entries.
        if (CharMap.TryGetValue(char.ToUpper(character), out value))
            return value;
        throw new ArgumentException($"Bad char {character}", nameof(character));
    }
}
