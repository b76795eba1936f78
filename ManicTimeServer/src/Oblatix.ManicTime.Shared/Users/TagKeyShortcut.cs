namespace Oblatix.ManicTime.Shared.Users;

/// <summary>A key that applies a tag combination in the day view.</summary>
public class TagKeyShortcut
{
	public char Key { get; set; }

	public string TagCombination { get; set; }

	public bool IsValid() => char.IsLetterOrDigit(Key) && !string.IsNullOrWhiteSpace(TagCombination);
}
