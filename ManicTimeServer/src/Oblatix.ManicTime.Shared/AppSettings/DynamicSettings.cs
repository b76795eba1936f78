/*
 * Wraps a JSON object tree of settings addressed by dotted, case-insensitive keys. Update, Delete
 * and Merge deep-clone the root and change only the clone, so an existing instance is never
 * altered. The static helpers Find, Set, MergeInto and ToValue are also used by GlobalAppSettings
 * to layer and read its own JObjects, and Serializer, built from JsonSettings.Default, converts
 * values in both directions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A tree of settings kept as JSON; a key is a dotted path ("web.host.portNumber"). Every change returns a new instance.</summary>
public class DynamicSettings
{
	internal static readonly JsonSerializer Serializer = JsonSerializer.Create(JsonSettings.Default);

	internal JObject Root { get; }

	public DynamicSettings()
		: this(new JObject())
	{
	}

	/// <summary>
	/// Null or blank text gives an empty tree; invalid JSON throws from JObject.Parse.
	/// </summary>
	public DynamicSettings(string? json)
		: this(string.IsNullOrWhiteSpace(json) ? new JObject() : JObject.Parse(json))
	{
	}

	internal DynamicSettings(JObject root)
	{
		Root = root;
	}

	public T Get<T>(string key)
	{
		return ToValue<T>(Find(Root, key));
	}

	public DynamicSettings Update(string key, object? value)
	{
		var root = (JObject)Root.DeepClone();
		Set(root, key, value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer));
		return new DynamicSettings(root);
	}

	public DynamicSettings Delete(string key)
	{
		var root = (JObject)Root.DeepClone();
		// The found token's parent is its JProperty, so removing that deletes the key; a missing
		// key changes nothing.
		Find(root, key)?.Parent?.Remove();
		return new DynamicSettings(root);
	}

	public DynamicSettings Merge(string? json)
	{
		var root = (JObject)Root.DeepClone();
		if (!string.IsNullOrWhiteSpace(json))
		{
			MergeInto(root, JObject.Parse(json));
		}

		return new DynamicSettings(root);
	}

	public string Serialize()
	{
		return Root.ToString(Formatting.None);
	}

	internal static T ToValue<T>(JToken? token)
	{
		if (token == null || token.Type == JTokenType.Null)
		{
			// Missing keys and JSON null both give default(T): null for reference and nullable
			// types, 0 or false for value types, which is why getters read T? when they need a
			// fallback.
			return default!;
		}

		return token.ToObject<T>(Serializer)!;
	}

	internal static JToken? Find(JObject root, string key)
	{
		JToken? current = root;
		foreach (var part in key.Split('.'))
		{
			// A path through a non-object stops here: for "a.b" with "a" a number, the result is
			// null.
			current = (current as JObject)?.Property(part, StringComparison.OrdinalIgnoreCase)?.Value;
			if (current == null)
			{
				return null;
			}
		}

		return current;
	}

	internal static void Set(JObject root, string key, JToken value)
	{
		var parts = key.Split('.');
		JObject current = root;
		foreach (var part in parts.Take(parts.Length - 1))
		{
			var property = current.Property(part, StringComparison.OrdinalIgnoreCase);
			// An intermediate value that is not an object, such as a number, is replaced by a new
			// empty object and its old value is lost.
			if (property?.Value is not JObject child)
			{
				child = new JObject();
				if (property != null)
				{
					property.Value = child;
				}
				else
				{
					current.Add(part, child);
				}
			}

			current = child;
		}

		// A case-insensitive match reuses the existing property, so its stored name casing is
		// kept.
		var last = current.Property(parts[^1], StringComparison.OrdinalIgnoreCase);
		if (last != null)
		{
			last.Value = value;
		}
		else
		{
			current.Add(parts[^1], value);
		}
	}

	internal static void MergeInto(JObject target, JObject source)
	{
		foreach (var property in source.Properties())
		{
			var existing = target.Property(property.Name, StringComparison.OrdinalIgnoreCase);
			// Objects merge key by key; everything else, arrays included, is replaced whole:
			// {"a":{"x":1}} into {"a":{"x":0,"y":2}} gives {"a":{"x":1,"y":2}}.
			if (existing?.Value is JObject existingObject && property.Value is JObject sourceObject)
			{
				MergeInto(existingObject, sourceObject);
			}
			else if (existing != null)
			{
				existing.Value = property.Value.DeepClone();
			}
			else
			{
				target.Add(property.Name, property.Value.DeepClone());
			}
		}
	}
}
