namespace Oblatix.ManicTime.Shared.ManicTimeGrammar;

/// <summary>Reads the ManicTime query language the reports filter activities with (the timesheet's and shared report's "filter").</summary>
public class MTGrammarWrapper
{
}
