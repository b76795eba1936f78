namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>Which documents of a type a <see cref="DocumentDatabase"/> call reads or deletes.</summary>
public class DocumentQuery
{
	private DocumentQuery(string[]? ids)
	{
		Ids = ids;
	}

	/// <summary>Every document of the type.</summary>
	public static DocumentQuery All { get; } = new(null);

	/// <summary>The ids to take; null for all.</summary>
	public string[]? Ids { get; }

	/// <summary>
	/// An empty list matches no documents, unlike All.
	/// </summary>
	public static DocumentQuery ByIds(params string[] ids)
	{
		return new DocumentQuery(ids);
	}
}
