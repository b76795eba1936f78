using System.Linq.Expressions;
using System.Reflection;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>How documents of type <typeparamref name="T"/> are kept: their type name, id, owner, key, timestamp and the members left out of the JSON.</summary>
public class DocumentConfiguration<T>
{
	private readonly HashSet<string> _notSerialized = new(StringComparer.OrdinalIgnoreCase);

	public string DocumentType { get; private set; } = typeof(T).Name;

	public Func<T, int> GetId { get; private set; } = _ => 0;

	public Func<T, string?> GetOwner { get; private set; } = _ => null;

	public Func<T, string?> GetKey { get; private set; } = _ => null;

	public Func<T, string?> GetTimestamp { get; private set; } = _ => null;

	public Func<string?, string> NextTimestamp { get; private set; } = a => a ?? "";

	public Func<T, DateTime>? GetUpdatedUtcTime { get; private set; }

	public bool UpdateUpdatedUtcTime { get; private set; }

	public Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; } = (a, _) => a;

	public IReadOnlySet<string> NotSerialized => _notSerialized;

	public DocumentConfiguration<T> SetDocumentType(string documentType)
	{
		DocumentType = documentType;
		return this;
	}

	/// <summary>The id; a new document (id 0) gets the next free one.</summary>
	public DocumentConfiguration<T> SetId(Expression<Func<T, int>> id, bool generated = true)
	{
		GetId = id.Compile();
		return this;
	}

	public DocumentConfiguration<T> SetComputedOwner(Func<T, string> owner)
	{
		GetOwner = owner;
		return this;
	}

	public DocumentConfiguration<T> SetComputedKey(Func<T, string> key)
	{
		GetKey = key;
		return this;
	}

	public DocumentConfiguration<T> DoNotSerialize<TMember>(Expression<Func<T, TMember>> member)
	{
		_notSerialized.Add(GetMemberName(member));
		return this;
	}

	/// <summary>The timestamp a saved document carries, and how the next one is made from it.</summary>
	public DocumentConfiguration<T> SetComputedTimestamp(Expression<Func<T, string?>> timestamp, Func<string?, string> next)
	{
		GetTimestamp = timestamp.Compile();
		NextTimestamp = next;
		return this;
	}

	/// <summary>The time of the last change; with <paramref name="shouldUpdate"/> the store sets it on every save.</summary>
	public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, DateTime>> updatedUtcTime, bool shouldUpdate = true)
	{
		GetUpdatedUtcTime = updatedUtcTime.Compile();
		UpdateUpdatedUtcTime = shouldUpdate;
		return this;
	}

	public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
	{
		UpdateDocumentMetadata = updateDocumentMetadata;
		return this;
	}

	private static string GetMemberName(LambdaExpression expression)
	{
		var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
		return ((MemberExpression)body).Member.Name;
	}
}
