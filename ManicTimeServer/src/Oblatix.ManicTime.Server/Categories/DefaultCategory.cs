namespace Oblatix.ManicTime.Server.Categories;

/// <summary>A category every server has, in the order it is shown.</summary>
public record DefaultCategory(DefaultCategoryType Type, string Name, int Order)
{
	/// <summary>The colour it is shown in: green for productive time, red for unproductive.</summary>
	public string Color => Type == DefaultCategoryType.Productive ? "#4CAF50" : "#F44336";
}
