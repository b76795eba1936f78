namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>A store of one kind of JSON document; <see cref="Configure"/> is called once the container is built.</summary>
public interface IDocumentDatabase
{
	void Configure();
}
