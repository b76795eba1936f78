namespace Oblatix.ManicTime.Server.Categories;

/// <summary>A category every server has, in the order it is shown.</summary>
public record DefaultCategory(DefaultCategoryType Type, string Name, int Order);
