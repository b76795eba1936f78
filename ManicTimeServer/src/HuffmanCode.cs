/// <summary>A Huffman code: its bits (most significant first) and how many there are; length 0 means the symbol is not used.</summary>
internal struct HuffmanCode
{
    /// <summary>
    /// Holds Length bits, the first one to read being the highest of them.
    /// </summary>
    internal int Code;

    internal int Length;
}
