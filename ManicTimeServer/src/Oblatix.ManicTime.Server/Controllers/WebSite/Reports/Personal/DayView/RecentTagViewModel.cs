/*
 * Immutable view model for a recently used tag set. It derives a display name from the tags and a
 * shortened form of the notes.
 */
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

public class RecentTagViewModel
{
    public string[] Tags { get; }
    public string DisplayName { get; }
    public string Notes { get; }
    public string NotesDisplay { get; }
    public int Order { get; }
    public string Color { get; }
    public bool IsBillable { get; }

    public RecentTagViewModel(string[] tags, string notes, int order, string color, bool isBillable)
    {
        Tags = tags;
        Notes = notes;
        Order = order;
        Color = color;
        IsBillable = isBillable;
        NotesDisplay = GetNotesDisplay(notes);
        DisplayName = TagUtil.GetDisplayKey(tags);
    }

    private string GetNotesDisplay(string notes)
    {
        // Null, empty, and notes of up to 50 characters pass through unchanged; longer notes keep
        // their first 50 characters plus "...", so 60 characters become 53.
        if (string.IsNullOrEmpty(notes) || notes.Length <= 50)
        {
            return notes;
        }

        return notes.Substring(0, 50) + "...";
    }
}
