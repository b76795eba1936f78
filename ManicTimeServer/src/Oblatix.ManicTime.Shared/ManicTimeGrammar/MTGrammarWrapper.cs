using System.Text;
using System.Text.RegularExpressions;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar;

/// <summary>
/// Reads the ManicTime query language the reports filter activities with (the timesheet's and shared report's "filter"):
/// terms separated by spaces, all of which must match; <c>#</c> before a term matches it against the tags only, <c>-</c> before
/// it asks for no match; a bare word matches as a part of the text, ignoring case, a "quoted" term is a regular expression.
/// </summary>
public class MTGrammarWrapper
{
	/// <summary>How long a quoted term's expression may take to match one text.</summary>
	private static readonly TimeSpan MatchTimeout = TimeSpan.FromSeconds(1);

	public MTQueryTerm[] Parse(string query)
	{
		var terms = new List<MTQueryTerm>();
		var i = 0;
		while (i < query.Length)
		{
			if (char.IsWhiteSpace(query[i]))
			{
				i++;
				continue;
			}

			// A "-" followed by a space or at the end of the query is not a negation; it becomes a
			// term that matches "-".
			var negated = query[i] == '-' && i + 1 < query.Length && !char.IsWhiteSpace(query[i + 1]);
			if (negated)
			{
				i++;
			}

			// "-" must come before "#": "-#x" is a negated tags-only term, while "#-x" is a
			// tags-only term for "-x".
			var tagsOnly = query[i] == '#';
			if (tagsOnly)
			{
				i++;
			}

			Regex pattern;
			if (i < query.Length && query[i] == '"')
			{
				var text = new StringBuilder();
				for (i++; i < query.Length && query[i] != '"'; i++)
				{
					// \" is a quote within the expression.
					if (query[i] == '\\' && i + 1 < query.Length && query[i + 1] == '"')
					{
						// Other backslashes stay in the text for the expression to read.
						i++;
					}

					text.Append(query[i]);
				}

				if (i >= query.Length)
				{
					throw new FormatException($"The query '{query}' has a quote without its end.");
				}

				// Skips the closing quote. The next term may follow it with no space between.
				i++;
				// Case is kept here, and the timeout stops a costly expression from holding up a
				// report.
				pattern = new Regex(text.ToString(), RegexOptions.None, MatchTimeout);
			}
			else
			{
				// A lone "#" leaves this empty, and an empty term matches any text.
				var start = i;
				while (i < query.Length && !char.IsWhiteSpace(query[i]))
				{
					i++;
				}

				// Escaped, so a bare word is read as literal text, not as an expression.
				pattern = new Regex(Regex.Escape(query[start..i]), RegexOptions.IgnoreCase);
			}

			terms.Add(new MTQueryTerm(pattern, tagsOnly, negated));
		}

		return terms.ToArray();
	}
}
