using Oblatix.ManicTime.Shared.TimeSheet;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

/// <summary>Whether activities match a ManicTime query (<see cref="MTGrammarWrapper"/>).</summary>
public class QueryToActivityMatcher
{
	private readonly MTQueryTerm[] _terms;

	public QueryToActivityMatcher(MTGrammarWrapper parser, string query)
	{
		_terms = parser.Parse(query);
	}

	/// <summary>Whether every term matches the activity's tags (or, for a term not limited to tags, its notes when <paramref name="includeNotes"/>).</summary>
	public bool IsSatisfiedBy(TimeSheetActivity activity, bool includeNotes)
	{
		// An empty query has no terms, so every activity satisfies it.
		return _terms.All(term =>
		{
			var matches = term.Pattern.IsMatch(activity.DisplayName)
				|| (!term.TagsOnly && includeNotes && activity.Notes != null && term.Pattern.IsMatch(activity.Notes));
			// A negated term flips the result: it is satisfied only when the pattern matches
			// neither the display name nor the notes.
			return matches != term.Negated;
		});
	}
}
