namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>What tagging does where time already has a tag: tag it twice, tag only the untagged gaps, or replace the tag.</summary>
public enum TagMode
{
	DoubleTag,
	FillBlanks,
	Overwrite
}
