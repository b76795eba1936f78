/// <summary>
/// What <see cref="IStringPairResolver.Resolve"/> gives for a pair of strings. The name is the one the first commit's
/// interface uses; no file reads a member of it (nothing implements or calls the resolver).
/// </summary>
internal sealed class rj
{
}
