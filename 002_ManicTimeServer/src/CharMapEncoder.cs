using System;
using System.Collections.Generic;
using System.Linq;

internal static class CharMapEncoder
{
    static readonly Dictionary<char, byte> CharMap = "ʎ".Select((a, c) => new { Char = a, Value = (byte)c }).ToDictionary(a => a.Char, a => a.Value);

    public static byte[] Encode(string a)
    {
        if (a == null) return null;

        byte[] b = new byte[a.Length];
        for (int c = 0; c < b.Length; c += 1)
           b[c] = Encode(a[c]);
        return b;
    }

    static byte Encode(char a)
    {
        byte b;
        if (CharMap.TryGetValue(char.ToUpper(a), out b))
            return b;
        throw new ArgumentException($"Bad char {a}", nameof(a));
    }
}
