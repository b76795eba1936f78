/// <summary>
/// Maps a pair of strings to a single value of type rj.
/// </summary>
internal interface IStringPairResolver
{
    rj Resolve(string first, string second);
}
