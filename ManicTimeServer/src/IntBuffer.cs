/// <summary>A growing list of ints, read out with ToArray.</summary>
internal sealed class IntBuffer : List<int>
{
}
