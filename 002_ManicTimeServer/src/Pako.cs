using System;

internal sealed class Pako
{
    static Pako()
    {
        int lengthExtra = 0;
        for (int n = 8; n < 28; n++)
        {
            if (n % 4 == 0)
            {
                lengthExtra++;
            }

            LengthExtraBits[n] = lengthExtra;
        }

        int distanceExtra = 0;
        for (int n = 4; n < 30; n++)
        {
            if (n % 2 == 0)
            {
                distanceExtra++;
            }

            DistanceExtraBits[n] = distanceExtra;
        }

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

        StaticTrees = BuildTrees(StaticLiteralCodes, StaticDistanceCodes);
    }

    internal static HuffmanCode[] StaticLiteralCodes = new HuffmanCode[288];

    internal static HuffmanCode[] StaticDistanceCodes = new HuffmanCode[32];

    internal static HuffmanTrees StaticTrees;

    internal static readonly int[] CodeLengthOrder = new int[19]{16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15}
    ;
    internal static readonly int[] LengthBase = new int[29]{3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258}
    ;
    internal static readonly int[] LengthExtraBits = new int[29];
    internal static readonly int[] DistanceBase = new int[30]{1, 2, 3, 4, 5, 7, 9, 13, 17, 25, 33, 49, 65, 97, 129, 193, 257, 385, 513, 769, 1025, 1537, 2049, 3073, 4097, 6145, 8193, 12289, 16385, 24577}
    ;
    internal static readonly int[] DistanceExtraBits = new int[30];
    internal static int WeightedSum(int[] counts, int[] lengths)
    {
        int result = 0;
        for (int n = 0; n < counts.Length; n++)
        {
            result += counts[n] * lengths[n];
        }

        return result;
    }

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

    internal static HuffmanCode[] BuildCodes(int[] lengths)
    {
        HuffmanCode[] array = new HuffmanCode[lengths.Length];
        for (int n = 0; n < lengths.Length; n++)
        {
            array[n].Length = lengths[n];
        }

        AssignCodes(array);
        return array;
    }

    internal static void AssignCodes(HuffmanCode[] codes)
    {
        int result = codes[0].Length;
        for (int n = 1; n < codes.Length; n++)
        {
            if (result < codes[n].Length)
            {
                result = codes[n].Length;
            }
        }

        int[] array = new int[result + 1];
        for (int n2 = 0; n2 < codes.Length; n2++)
        {
            array[codes[n2].Length]++;
        }

        int[] array2 = new int[result + 1];
        int num = 0;
        array[0] = 0;
        for (int bits = 1; bits <= result; bits++)
        {
            num = num + array[bits - 1] << 1;
            array2[bits] = num;
        }

        for (int n3 = 0; n3 < codes.Length; n3++)
        {
            int num2 = codes[n3].Length;
            if (num2 != 0)
            {
                codes[n3].Code = array2[num2];
                array2[num2]++;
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

    internal static HuffmanNode BuildTree(HuffmanCode[] codes)
    {
        SymbolCode[] array = new SymbolCode[codes.Length];
        int num = 0;
        for (int n2 = 0; n2 < codes.Length; n2++)
        {
            if (codes[n2].Length <= 0)
            {
                continue;
            }

            SymbolCode result = default;
            result.Code = codes[n2];
            result.Symbol = (ushort)n2;
            array[num++] = result;
        }

        return BuildNode(array, num, 0, 0);
    }

    private static HuffmanNode BuildNode(SymbolCode[] entries, int count, int prefix, int depth)
    {
        SymbolCode[] array = new SymbolCode[count];
        SymbolCode[] array2 = new SymbolCode[count];
        HuffmanNode result = new HuffmanNode
        {
            IsLeaf = false,
        };
        int n = 0;
        int n2 = 0;
        for (int n3 = 0; n3 < count; n3++)
        {
            SymbolCode entry = entries[n3];
            if (entry.Code.Length == depth && entry.Code.Code == prefix)
            {
                result.IsLeaf = true;
                result.Symbol = entry.Symbol;
                continue;
            }

            if ((entry.Code.Code >> entry.Code.Length - depth - 1 & 1) != 0)
            {
                array2[n2++] = entry;
            }
            else
            {
                array[n++] = entry;
            }
        }

        if (result.IsLeaf)
        {
            return result;
        }

        if (n > 0)
        {
            result.Zero = BuildNode(array, n, prefix << 1, depth + 1);
        }

        if (n2 > 0)
        {
            result.One = BuildNode(array2, n2, prefix << 1 | 1, depth + 1);
        }

        return result;
    }

    internal static void GetLengthBase(int symbol, out int baseLength, out int extraBits)
    {
        baseLength = LengthBase[symbol - 257];
        extraBits = LengthExtraBits[symbol - 257];
    }

    internal static void GetLengthSymbol(int length, out int symbol, out int extraValue, out int extraBits)
    {
        int num = Array.BinarySearch(LengthBase, length);
        if (num < 0)
        {
            num = ~num - 1;
        }

        symbol = num + 257;
        extraValue = length - LengthBase[num];
        extraBits = LengthExtraBits[num];
    }

    internal static void GetDistanceSymbol(int distance, out int symbol, out int extraValue, out int extraBits)
    {
        int num = Array.BinarySearch(DistanceBase, distance);
        if (num < 0)
        {
            num = ~num - 1;
        }

        symbol = num;
        extraValue = distance - DistanceBase[num];
        extraBits = DistanceExtraBits[num];
    }

    internal static int[] BuildCodeLengths(int[] frequencies, int maxBits)
    {
        return LengthLimiter.Build(frequencies, maxBits);
    }

    internal static int[] BuildCodeLengths(int[] frequencies)
    {
        return LengthLimiter.Build(frequencies, 15);
    }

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

    internal static int[] EncodeCodeLengths(int[] lengths, int offset, int count)
    {
        IntBuffer buffer = new IntBuffer();
        int num = 0;
        while (num < count)
        {
            if (lengths[offset + num] != 0)
            {
                int num2 = lengths[offset + num++];
                buffer.Add(num2);
                int num3 = 0;
                while (num + num3 < count && num3 < 6 && lengths[offset + num + num3] == num2)
                {
                    num3++;
                }

                if (num3 >= 3)
                {
                    buffer.Add(16);
                    buffer.Add(num3 - 3);
                    num += num3;
                }

                continue;
            }

            int num4 = 0;
            do
            {
                num4++;
            }
            while (num + num4 < count && num4 < 138 && lengths[offset + num + num4] == 0);

            if (num4 < 3)
            {
                if (num4 >= 1)
                {
                    buffer.Add(0);
                }

                if (num4 >= 2)
                {
                    buffer.Add(0);
                }
            }
            else if (num4 < 11)
            {
                buffer.Add(17);
                buffer.Add(num4 - 3);
            }
            else
            {
                buffer.Add(18);
                buffer.Add(num4 - 11);
            }

            num += num4;
        }

        return buffer.ToArray();
    }

    public Pako()
    {
    }

    private sealed class LengthLimiter
    {
        internal static int[] Build(int[] frequencies, int maxBits)
        {
            int[] array = new int[frequencies.Length];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = i;
            }

            int[] array2 = new int[frequencies.Length];
            Array.Copy(frequencies, array2, frequencies.Length);
            Array.Sort(array2, array);
            int j = 0;
            while (j < array2.Length && array2[j] == 0)
            {
                j++;
            }

            int[] array3 = new int[array2.Length - j];
            Array.Copy(array2, j, array3, 0, array3.Length);
            int[] array4;
            if (array3.Length == 0)
            {
                array4 = new int[0];
            }
            else if (array3.Length == 1)
            {
                array4 = new int[]
                {
                    1
                };
            }
            else
            {
                array4 = PackageMerge(array3, maxBits);
            }

            int[] array5 = new int[frequencies.Length];
            for (int k = 0; k < array4.Length; k++)
            {
                array5[array[k + j]] = array4[k];
            }

            return array5;
        }

        private static int[] PackageMerge(int[] frequencies, int maxBits)
        {
            int length = frequencies.Length;
            int[][] array = new int[maxBits][];
            array[0] = frequencies;
            int[] array2 = new int[frequencies.Length / 2];
            for (int i = 0; i < array2.Length; i++)
            {
                array2[i] = frequencies[i * 2] + frequencies[i * 2 + 1];
            }

            for (int num = 1; num < maxBits; num++)
            {
                int[] array3 = Merge(array2, frequencies);
                array[num] = array3;
                array2 = new int[array3.Length / 2];
                for (int i = 0; i < array2.Length; i++)
                {
                    array2[i] = array3[i * 2] + array3[i * 2 + 1];
                }
            }

            int[] array4 = new int[length];
            int num2 = length - 1;
            for (int j = maxBits - 1; j >= 0; j--)
            {
                int[] array5 = array[j];
                int num3 = 0;
                int k = 0;
                for (int l = 0; l < num2 * 2; l++)
                {
                    if (k < frequencies.Length && frequencies[k] == array5[l])
                    {
                        array4[k]++;
                        k++;
                    }
                    else
                    {
                        num3++;
                    }
                }

                num2 = num3;
            }

            return array4;
        }

        private static int[] Merge(int[] first, int[] second)
        {
            int[] array = new int[first.Length + second.Length];
            int num = 0;
            int num1 = 0;
            int num2 = 0;
            while (num < first.Length && num1 < second.Length)
            {
                if (first[num] < second[num1])
                {
                    array[num2++] = first[num++];
                }
                else
                {
                    array[num2++] = second[num1++];
                }
            }

            while (num < first.Length)
            {
                array[num2++] = first[num++];
            }

            while (num1 < second.Length)
            {
                array[num2++] = second[num1++];
            }

            return array;
        }
    }

    private struct SymbolCode
    {
        internal HuffmanCode Code;

        internal ushort Symbol;
    }
}
