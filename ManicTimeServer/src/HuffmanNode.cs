/// <summary>A node of a Huffman decoding tree: a leaf holds a symbol, an inner node the subtrees for the next bit.</summary>
internal sealed class HuffmanNode
{
    internal bool IsLeaf;

    /// <summary>
    /// Meaningful only when IsLeaf is set.
    /// </summary>
    internal ushort Symbol;

    /// <summary>
    /// Taken on a 0 bit; One is taken on a 1 bit.
    /// </summary>
    internal HuffmanNode? Zero;

    internal HuffmanNode? One;
}
