namespace Oblatix.ManicTime.Shared.TimeSheet;

public static class TimeSheetNotesExtensions
{
	/// <summary>Notes as one text, a note a line.</summary>
	public static string CombineNotes(this IEnumerable<string> notes)
	{
		return string.Join(Environment.NewLine, notes);
	}
}
