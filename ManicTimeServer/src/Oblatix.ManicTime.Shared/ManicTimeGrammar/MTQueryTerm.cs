using System.Text.RegularExpressions;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar;

/// <summary>A term of a ManicTime query (<see cref="MTGrammarWrapper"/>).</summary>
public record MTQueryTerm(Regex Pattern, bool TagsOnly, bool Negated);
