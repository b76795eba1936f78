using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// How documents of type <typeparamref name="T"/> are kept in the Documents table: their type name, id, owner, key,
/// timestamp and updated time columns, which members stay out of the JSON content, and how a loaded or saved
/// document takes its metadata back.
/// </summary>
public class DocumentConfiguration<T>
{
	/// <summary>
	/// Holds C# member names, filled in by SetId and DoNotSerialize.
	/// </summary>
	private readonly HashSet<string> _notSerialized = new();
	/// <summary>
	/// Built on the first Serialize or Deserialize, after the fluent Set calls have run.
	/// </summary>
	private readonly Lazy<JsonSerializerSettings> _serializerSettings;
	private Func<T, object>? _getId;
	private Func<T, string?>? _getOwner;
	private Func<T, string?>? _getKey;
	private Func<T, string?>? _getTimestamp;
	private Func<string?, string>? _nextTimestamp;
	private Func<T, DateTime>? _getUpdatedUtcTime;
	/// <summary>
	/// True until SetUpdatedUtcTime says otherwise, so saves store the current time by default.
	/// </summary>
	private bool _shouldUpdateUpdatedUtcTime = true;
	private Func<T, DocumentMetadata, T>? _updateDocumentMetadata;

	internal DocumentConfiguration()
	{
		// The type's name unless SetDocumentType sets one, so without it renaming the class
		// changes the stored type name.
		DocumentType = typeof(T).Name;
		_serializerSettings = new Lazy<JsonSerializerSettings>(CreateSerializerSettings);
	}

	internal string DocumentType { get; private set; }

	/// <summary>Whether a new document's id is the next number of the type's sequence (the default) rather than the id it carries.</summary>
	internal bool UsesSequence { get; private set; } = true;

	/// <summary>
	/// Only SetComputedTimestamp turns concurrency stamps on.
	/// </summary>
	internal bool HasTimestamp => _getTimestamp != null;

	public DocumentConfiguration<T> SetDocumentType(string documentType)
	{
		DocumentType = documentType;
		return this;
	}

	/// <summary>The member holding the id; with <paramref name="serialize"/> false it stays out of the content (SetUpdateDocumentMetadata gives it back).</summary>
	public DocumentConfiguration<T> SetId(Expression<Func<T, object>> id, bool serialize = true)
	{
		// Compiled once here; GetId then calls the compiled delegate for every document.
		_getId = id.Compile();
		if (!serialize)
		{
			_notSerialized.Add(GetMemberName(id));
		}

		return this;
	}

	/// <summary>New documents keep the id they carry instead of taking the next number of the sequence.</summary>
	public DocumentConfiguration<T> DisableSequence()
	{
		UsesSequence = false;
		return this;
	}

	public DocumentConfiguration<T> SetComputedOwner(Func<T, string?> getOwner)
	{
		_getOwner = getOwner;
		return this;
	}

	/// <summary>A key computed from the document that no other document of the type may have.</summary>
	public DocumentConfiguration<T> SetComputedKey(Func<T, string?> getKey)
	{
		_getKey = getKey;
		return this;
	}

	public DocumentConfiguration<T> DoNotSerialize(Expression<Func<T, object>> member)
	{
		_notSerialized.Add(GetMemberName(member));
		return this;
	}

	/// <summary>
	/// The concurrency stamp: <paramref name="getTimestamp"/> reads the one a document was loaded with (null for a new one),
	/// <paramref name="nextTimestamp"/> makes the stamp a save stores from the stored one (null on create).
	/// </summary>
	public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string?> getTimestamp, Func<string?, string> nextTimestamp)
	{
		_getTimestamp = getTimestamp;
		_nextTimestamp = nextTimestamp;
		return this;
	}

	/// <summary>The updated time: with <paramref name="shouldUpdate"/> a save stores the current UTC time, without it the time the document holds.</summary>
	public DocumentConfiguration<T> SetUpdatedUtcTime(Func<T, DateTime> getUpdatedUtcTime, bool shouldUpdate = true)
	{
		_getUpdatedUtcTime = getUpdatedUtcTime;
		_shouldUpdateUpdatedUtcTime = shouldUpdate;
		return this;
	}

	/// <summary>Gives a loaded or saved document its metadata (id, owner, timestamp, updated time) back; returns the document to hand out.</summary>
	public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
	{
		_updateDocumentMetadata = updateDocumentMetadata;
		return this;
	}

	internal string GetId(T document)
	{
		if (_getId == null)
		{
			// Every type whose documents are handled by id must call SetId.
			throw new InvalidOperationException($"Document type {DocumentType} has no id.");
		}

		// Invariant culture gives numeric ids the same text everywhere: 1234 is always "1234".
		return Convert.ToString(_getId(document), CultureInfo.InvariantCulture)!;
	}

	internal string? GetOwner(T document) => _getOwner?.Invoke(document);

	internal string? GetKey(T document) => _getKey?.Invoke(document);

	internal string? GetTimestamp(T document) => _getTimestamp?.Invoke(document);

	/// <summary>
	/// Null when SetComputedTimestamp was never called.
	/// </summary>
	internal string? NextTimestamp(string? storedTimestamp) => _nextTimestamp?.Invoke(storedTimestamp);

	internal DateTime GetUpdatedUtcTime(T document, DateTime utcNow)
	{
		// Stores utcNow unless a getter was set with shouldUpdate false; without any getter, it
		// always stores utcNow.
		return _getUpdatedUtcTime == null || _shouldUpdateUpdatedUtcTime ? utcNow : _getUpdatedUtcTime(document);
	}

	internal T UpdateDocumentMetadata(T document, DocumentMetadata metadata)
	{
		// Without SetUpdateDocumentMetadata the document is handed out unchanged and does not get
		// its metadata.
		return _updateDocumentMetadata == null ? document : _updateDocumentMetadata(document, metadata);
	}

	internal string Serialize(T document)
	{
		return JsonConvert.SerializeObject(document, _serializerSettings.Value);
	}

	internal T Deserialize(string content)
	{
		return JsonConvert.DeserializeObject<T>(content, _serializerSettings.Value)!;
	}

	private JsonSerializerSettings CreateSerializerSettings()
	{
		// Takes null handling, date parsing and converters from JsonSettings.Default but uses its
		// own resolver, so only the left-out members differ.
		return new JsonSerializerSettings
		{
			ContractResolver = new DocumentContractResolver(_notSerialized),
			NullValueHandling = JsonSettings.Default.NullValueHandling,
			DateParseHandling = JsonSettings.Default.DateParseHandling,
			Converters = JsonSettings.Default.Converters
		};
	}

	private static string GetMemberName(LambdaExpression expression)
	{
		// SetId(a => a.Number) on an int boxes the value, which wraps the member access in a
		// Convert; that wrapper is removed here to reach the member.
		var body = expression.Body is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } convert
			? convert.Operand
			: expression.Body;
		// Only a member access works: a => a.X.Y names Y, and a method call throws.
		return body is MemberExpression member
			? member.Member.Name
			: throw new ArgumentException($"{expression} does not name a member of {typeof(T).Name}.", nameof(expression));
	}

	/// <summary>camelCase names as <see cref="JsonSettings.Default"/> (dictionary keys kept as they are), without the members left out of the content.</summary>
	private class DocumentContractResolver : DefaultContractResolver
	{
		private readonly HashSet<string> _notSerialized;

		public DocumentContractResolver(HashSet<string> notSerialized)
		{
			_notSerialized = notSerialized;
			// DoNotSerialize matches member.Name, the C# name, not the camelCase JSON name.
			NamingStrategy = new CamelCaseNamingStrategy();
		}

		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			var property = base.CreateProperty(member, memberSerialization);
			// Limited to members declared on T or its base types, so a member with the same name
			// on a nested type is still written.
			if (member.DeclaringType != null && member.DeclaringType.IsAssignableFrom(typeof(T)) && _notSerialized.Contains(member.Name))
			{
				property.Ignored = true;
			}

			return property;
		}
	}
}
