/*
 * Builds the Huffman and symbol tables of the DEFLATE format. The static constructor fills the
 * fixed literal/length and distance codes and their decoding trees. The helpers assign canonical
 * codes from code lengths, turn codes into binary trees, and map match lengths and distances to
 * symbols with extra bits. They also run-length encode code-length sequences and compute
 * length-limited code lengths from frequencies. Lengths from BuildCodeLengths can feed BuildCodes,
 * whose codes can feed BuildTrees. All tables are static and shared; field initializers allocate
 * the arrays before the static constructor body fills them.
 */
using System;

internal sealed class Pako
{
    static Pako()
    {
        // Indices 0-7 keep 0 extra bits, then every group of four adds one bit: 8-11 get 1, up to
        // 24-27 with 5. Index 28 (length 258) is left at 0.
        int lengthExtra = 0;
        for (int n = 8; n < 28; n++)
        {
            if (n % 4 == 0)
            {
                lengthExtra++;
            }

            LengthExtraBits[n] = lengthExtra;
        }

        // Indices 0-3 keep 0 extra bits, then every pair adds one bit: 4-5 get 1, up to 28-29 with
        // 13.
        int distanceExtra = 0;
        for (int n = 4; n < 30; n++)
        {
            if (n % 2 == 0)
            {
                distanceExtra++;
            }

            DistanceExtraBits[n] = distanceExtra;
        }

        // Fixed literal/length code: 0-143 get 8-bit codes from 48, 144-255 get 9-bit codes from
        // 400, 256-279 get 7-bit codes from 0, and 280-287 get 8-bit codes from 192. Codes are
        // numbers read most significant bit first, as BuildNode expects.
        for (int n = 0; n <= 143; n++)
        {
            StaticLiteralCodes[n].Code = 48 + n;
            StaticLiteralCodes[n].Length = 8;
        }

        for (int n = 144; n <= 255; n++)
        {
            StaticLiteralCodes[n].Code = 400 + n - 144;
            StaticLiteralCodes[n].Length = 9;
        }

        for (int n = 256; n <= 279; n++)
        {
            StaticLiteralCodes[n].Code = n - 256;
            StaticLiteralCodes[n].Length = 7;
        }

        for (int n = 280; n <= 287; n++)
        {
            StaticLiteralCodes[n].Code = 192 + n - 280;
            StaticLiteralCodes[n].Length = 8;
        }

        for (int n = 0; n <= 31; n++)
        {
            StaticDistanceCodes[n].Code = n;
            StaticDistanceCodes[n].Length = 5;
        }

        // Must run after the loops, because BuildTree reads the finished lengths and codes.
        StaticTrees = BuildTrees(StaticLiteralCodes, StaticDistanceCodes);
    }

    internal static HuffmanCode[] StaticLiteralCodes = new HuffmanCode[288];

    internal static HuffmanCode[] StaticDistanceCodes = new HuffmanCode[32];

    internal static HuffmanTrees StaticTrees;

    /// <summary>
    /// Order in which code-length code lengths are stored in a dynamic block header.
    /// </summary>
    internal static readonly int[] CodeLengthOrder = new int[19]{16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15}
    ;
    /// <summary>
    /// Smallest match length for each symbol 257-285, indexed by symbol minus 257. It must stay
    /// ascending for the binary search in GetLengthSymbol.
    /// </summary>
    internal static readonly int[] LengthBase = new int[29]{3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258}
    ;
    internal static readonly int[] LengthExtraBits = new int[29];
    /// <summary>
    /// Smallest distance for each distance symbol 0-29; it must stay ascending for
    /// GetDistanceSymbol.
    /// </summary>
    internal static readonly int[] DistanceBase = new int[30]{1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577}
    ;
    internal static readonly int[] DistanceExtraBits = new int[30];
    /// <summary>
    /// Total bits for the symbols; lengths must have at least as many entries as counts.
    /// </summary>
    internal static int WeightedSum(int[] counts, int[] lengths)
    {
        int result = 0;
        for (int n = 0; n < counts.Length; n++)
        {
            result += counts[n] * lengths[n];
        }

        return result;
    }

    /// <summary>
    /// Bits for the counted symbols under the fixed codes, excluding extra bits. The count arrays
    /// may hold at most 288 and 32 entries.
    /// </summary>
    internal static int StaticBlockSize(int[] literalCounts, int[] distanceCounts)
    {
        int result = 0;
        for (int n = 0; n < literalCounts.Length; n++)
        {
            result += literalCounts[n] * StaticLiteralCodes[n].Length;
        }

        for (int n2 = 0; n2 < distanceCounts.Length; n2++)
        {
            result += distanceCounts[n2] * StaticDistanceCodes[n2].Length;
        }

        return result;
    }

    /// <summary>
    /// A length of 0 marks an unused symbol, which AssignCodes skips.
    /// </summary>
    internal static HuffmanCode[] BuildCodes(int[] lengths)
    {
        HuffmanCode[] codes = new HuffmanCode[lengths.Length];
        for (int n = 0; n < lengths.Length; n++)
        {
            codes[n].Length = lengths[n];
        }

        AssignCodes(codes);
        return codes;
    }

    /// <summary>
    /// Canonical assignment: shorter codes come first numerically, and within one length codes rise
    /// with symbol index. Example lengths {2,1,3,3}: counts at lengths 1, 2 and 3 are 1, 1 and 2,
    /// so the first codes are 0, 2 and 6. Symbol 1 gets 0, symbol 0 gets 10, and symbols 2 and 3
    /// get 110 and 111. The array must be non-empty, since codes[0] seeds the maximum.
    /// </summary>
    internal static void AssignCodes(HuffmanCode[] codes)
    {
        int maxLength = codes[0].Length;
        for (int n = 1; n < codes.Length; n++)
        {
            if (maxLength < codes[n].Length)
            {
                maxLength = codes[n].Length;
            }
        }

        int[] lengthCounts = new int[maxLength + 1];
        for (int n2 = 0; n2 < codes.Length; n2++)
        {
            lengthCounts[codes[n2].Length]++;
        }

        int[] nextCodes = new int[maxLength + 1];
        int code = 0;
        // Unused symbols were counted at length 0; clearing that count keeps them from shifting
        // the first code of length 1.
        lengthCounts[0] = 0;
        for (int bits = 1; bits <= maxLength; bits++)
        {
            // Parsed as (code + count) << 1: the code just past the previous length's last code,
            // doubled.
            code = code + lengthCounts[bits - 1] << 1;
            nextCodes[bits] = code;
        }

        for (int n3 = 0; n3 < codes.Length; n3++)
        {
            int length = codes[n3].Length;
            if (length != 0)
            {
                codes[n3].Code = nextCodes[length];
                nextCodes[length]++;
            }
        }
    }

    internal static HuffmanTrees BuildTrees(HuffmanCode[] literalCodes, HuffmanCode[] distanceCodes)
    {
        return new HuffmanTrees
        {
            Literals = BuildTree(literalCodes),
            Distances = BuildTree(distanceCodes),
        };
    }

    /// <summary>
    /// Symbols with length 0 are left out; each kept entry stores its index so a leaf can report
    /// it.
    /// </summary>
    internal static HuffmanNode BuildTree(HuffmanCode[] codes)
    {
        SymbolCode[] entries = new SymbolCode[codes.Length];
        int count = 0;
        for (int n2 = 0; n2 < codes.Length; n2++)
        {
            if (codes[n2].Length <= 0)
            {
                continue;
            }

            SymbolCode entry = default;
            entry.Code = codes[n2];
            entry.Symbol = (ushort)n2;
            entries[count++] = entry;
        }

        return BuildNode(entries, count, 0, 0);
    }

    /// <summary>
    /// Splits entries recursively by their next code bit, building the zero and one subtrees. An
    /// entry whose full code equals prefix at this depth makes the node a leaf, and any other
    /// entries here are then dropped. A branch with no entries stays unset.
    /// </summary>
    private static HuffmanNode BuildNode(SymbolCode[] entries, int count, int prefix, int depth)
    {
        SymbolCode[] zeroEntries = new SymbolCode[count];
        SymbolCode[] oneEntries = new SymbolCode[count];
        HuffmanNode node = new HuffmanNode
        {
            IsLeaf = false,
        };
        int zeroCount = 0;
        int oneCount = 0;
        for (int n3 = 0; n3 < count; n3++)
        {
            SymbolCode entry = entries[n3];
            if (entry.Code.Length == depth && entry.Code.Code == prefix)
            {
                node.IsLeaf = true;
                node.Symbol = entry.Symbol;
                continue;
            }

            // Bit Length-depth-1 is the first bit after the depth bits already matched along this
            // path.
            if ((entry.Code.Code >> entry.Code.Length - depth - 1 & 1) != 0)
            {
                oneEntries[oneCount++] = entry;
            }
            else
            {
                zeroEntries[zeroCount++] = entry;
            }
        }

        if (node.IsLeaf)
        {
            return node;
        }

        if (zeroCount > 0)
        {
            node.Zero = BuildNode(zeroEntries, zeroCount, prefix << 1, depth + 1);
        }

        if (oneCount > 0)
        {
            node.One = BuildNode(oneEntries, oneCount, prefix << 1 | 1, depth + 1);
        }

        return node;
    }

    internal static void GetLengthBase(int symbol, out int baseLength, out int extraBits)
    {
        baseLength = LengthBase[symbol - 257];
        extraBits = LengthExtraBits[symbol - 257];
    }

    /// <summary>
    /// Finds the greatest base not above length. Example: length 20 lies between bases 19 and 23,
    /// so BinarySearch returns the complement of 13 and index becomes 12. That gives symbol 269,
    /// extra value 1 and 2 extra bits. Lengths below 3 give index -1 and throw.
    /// </summary>
    internal static void GetLengthSymbol(int length, out int symbol, out int extraValue, out int extraBits)
    {
        int index = Array.BinarySearch(LengthBase, length);
        if (index < 0)
        {
            index = ~index - 1;
        }

        symbol = index + 257;
        extraValue = length - LengthBase[index];
        extraBits = LengthExtraBits[index];
    }

    /// <summary>
    /// Distance 100 lies between bases 97 and 129, giving symbol 13, extra value 3 and 5 extra
    /// bits.
    /// </summary>
    internal static void GetDistanceSymbol(int distance, out int symbol, out int extraValue, out int extraBits)
    {
        int index = Array.BinarySearch(DistanceBase, distance);
        if (index < 0)
        {
            index = ~index - 1;
        }

        symbol = index;
        extraValue = distance - DistanceBase[index];
        extraBits = DistanceExtraBits[index];
    }

    internal static int[] BuildCodeLengths(int[] frequencies, int maxBits)
    {
        return LengthLimiter.Build(frequencies, maxBits);
    }

    internal static int[] BuildCodeLengths(int[] frequencies)
    {
        return LengthLimiter.Build(frequencies, 15);
    }

    /// <summary>
    /// Width of the value that follows repeat symbols 16, 17 and 18 in EncodeCodeLengths output.
    /// </summary>
    internal static int GetRepeatExtraBits(int symbol)
    {
        switch (symbol)
        {
            case 16:
                return 2;
            case 17:
                return 3;
            case 18:
                return 7;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Run-length encodes count lengths from offset into code-length symbols. Each 16, 17 or 18 is
    /// followed in the output by its repeat value rather than a symbol, so readers take such pairs
    /// together.
    /// </summary>
    internal static int[] EncodeCodeLengths(int[] lengths, int offset, int count)
    {
        IntBuffer buffer = new IntBuffer();
        int position = 0;
        while (position < count)
        {
            if (lengths[offset + position] != 0)
            {
                // A nonzero length is written literally first, since 16 repeats the previous
                // length. Up to 6 following copies then fold into one 16; with fewer than 3, they
                // are left for later passes. Example: eight 5s give 5, 16 3, 5.
                int length = lengths[offset + position++];
                buffer.Add(length);
                int repeat = 0;
                while (position + repeat < count && repeat < 6 && lengths[offset + position + repeat] == length)
                {
                    repeat++;
                }

                if (repeat >= 3)
                {
                    buffer.Add(16);
                    buffer.Add(repeat - 3);
                    position += repeat;
                }

                continue;
            }

            // The do-while counts at least one zero and stops at 138. Runs of 1-2 zeros are
            // written literally, 3-10 as 17 with the count minus 3, and 11-138 as 18 with the
            // count minus 11.
            int zeroCount = 0;
            do
            {
                zeroCount++;
            }
            while (position + zeroCount < count && zeroCount < 138 && lengths[offset + position + zeroCount] == 0);

            if (zeroCount < 3)
            {
                if (zeroCount >= 1)
                {
                    buffer.Add(0);
                }

                if (zeroCount >= 2)
                {
                    buffer.Add(0);
                }
            }
            else if (zeroCount < 11)
            {
                buffer.Add(17);
                buffer.Add(zeroCount - 3);
            }
            else
            {
                buffer.Add(18);
                buffer.Add(zeroCount - 11);
            }

            position += zeroCount;
        }

        return buffer.ToArray();
    }

    public Pako()
    {
    }

    private sealed class LengthLimiter
    {
        /// <summary>
        /// Sorts symbols by frequency, drops unused ones and gives the rest lengths of at most
        /// maxBits. Unused symbols get 0, and a lone used symbol gets 1. Array.Sort is not stable,
        /// so which of several equally frequent symbols gets which length is not fixed.
        /// </summary>
        internal static int[] Build(int[] frequencies, int maxBits)
        {
            int[] symbols = new int[frequencies.Length];
            for (int i = 0; i < symbols.Length; i++)
            {
                symbols[i] = i;
            }

            int[] sortedFrequencies = new int[frequencies.Length];
            Array.Copy(frequencies, sortedFrequencies, frequencies.Length);
            Array.Sort(sortedFrequencies, symbols);
            int j = 0;
            while (j < sortedFrequencies.Length && sortedFrequencies[j] == 0)
            {
                j++;
            }

            int[] usedFrequencies = new int[sortedFrequencies.Length - j];
            Array.Copy(sortedFrequencies, j, usedFrequencies, 0, usedFrequencies.Length);
            int[] usedLengths;
            if (usedFrequencies.Length == 0)
            {
                usedLengths = new int[0];
            }
            else if (usedFrequencies.Length == 1)
            {
                usedLengths = new int[]
                {
                    1
                };
            }
            else
            {
                usedLengths = PackageMerge(usedFrequencies, maxBits);
            }

            int[] lengths = new int[frequencies.Length];
            for (int k = 0; k < usedLengths.Length; k++)
            {
                // usedLengths follows ascending frequency, so k + j indexes the sorted symbol
                // order.
                lengths[symbols[k + j]] = usedLengths[k];
            }

            return lengths;
        }

        /// <summary>
        /// Package-merge over ascending frequencies. Level 0 holds the frequencies, and each higher
        /// level merges them with sums of adjacent pairs from the level below, dropping an odd last
        /// item. Walking down from the top, the first 2(n-1) items are taken. Each original taken
        /// adds a bit to its symbol, and the packages taken set how many pairs come from the next
        /// level down. Example {1,1,2}, maxBits 2: level 1 is {1,1,2,2}, taking three originals and
        /// one package. Level 0 then takes {1,1}, giving {2,2,1}.
        /// </summary>
        private static int[] PackageMerge(int[] frequencies, int maxBits)
        {
            int length = frequencies.Length;
            int[][] levels = new int[maxBits][];
            levels[0] = frequencies;
            int[] packages = new int[frequencies.Length / 2];
            for (int i = 0; i < packages.Length; i++)
            {
                packages[i] = frequencies[i * 2] + frequencies[i * 2 + 1];
            }

            for (int level = 1; level < maxBits; level++)
            {
                int[] merged = Merge(packages, frequencies);
                levels[level] = merged;
                packages = new int[merged.Length / 2];
                for (int i = 0; i < packages.Length; i++)
                {
                    packages[i] = merged[i * 2] + merged[i * 2 + 1];
                }
            }

            int[] lengths = new int[length];
            int pairCount = length - 1;
            for (int j = maxBits - 1; j >= 0; j--)
            {
                int[] levelItems = levels[j];
                int packageCount = 0;
                int k = 0;
                for (int l = 0; l < pairCount * 2; l++)
                {
                    // Originals are matched in order by value, which depends on Merge placing an
                    // original before an equal package sum.
                    if (k < frequencies.Length && frequencies[k] == levelItems[l])
                    {
                        lengths[k]++;
                        k++;
                    }
                    else
                    {
                        packageCount++;
                    }
                }

                pairCount = packageCount;
            }

            return lengths;
        }

        /// <summary>
        /// Merges two ascending arrays; on a tie, the element from second is taken first.
        /// </summary>
        private static int[] Merge(int[] first, int[] second)
        {
            int[] merged = new int[first.Length + second.Length];
            int firstIndex = 0;
            int secondIndex = 0;
            int mergedIndex = 0;
            while (firstIndex < first.Length && secondIndex < second.Length)
            {
                if (first[firstIndex] < second[secondIndex])
                {
                    merged[mergedIndex++] = first[firstIndex++];
                }
                else
                {
                    merged[mergedIndex++] = second[secondIndex++];
                }
            }

            while (firstIndex < first.Length)
            {
                merged[mergedIndex++] = first[firstIndex++];
            }

            while (secondIndex < second.Length)
            {
                merged[mergedIndex++] = second[secondIndex++];
            }

            return merged;
        }
    }

    private struct SymbolCode
    {
        internal HuffmanCode Code;

        internal ushort Symbol;
    }
}
