/// <summary>The decoding trees of a block: literal/length symbols and distance symbols.</summary>
internal sealed class HuffmanTrees
{
    /// <summary>
    /// Both start as null! placeholders and must be set before decoding.
    /// </summary>
    internal HuffmanNode Literals = null!;

    internal HuffmanNode Distances = null!;
}
