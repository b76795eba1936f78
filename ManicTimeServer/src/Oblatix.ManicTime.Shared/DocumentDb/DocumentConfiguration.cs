namespace Oblatix.ManicTime.Shared.DocumentDb;

public static class DocumentConfiguration
{
	/// <summary>Starts the description of how documents of type <typeparamref name="T"/> are kept: <c>DocumentConfiguration.Create&lt;T&gt;().SetDocumentType(...).SetId(...)...</c></summary>
	public static DocumentConfiguration<T> Create<T>()
	{
		// Each call returns a new configuration; nothing is shared between calls.
		return new DocumentConfiguration<T>();
	}
}
