namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>A store of documents over <see cref="DocumentDatabase"/>; <see cref="Configure"/> is called once for every registered one when the container is built, before any use.</summary>
public interface IDocumentDatabase
{
	/// <summary>
	/// An exception here stops the container build.
	/// </summary>
	void Configure();
}
