/// <summary>What <see cref="IStringPairResolver.Resolve"/> gives for a pair of strings.</summary>
internal sealed class rj
{
}
