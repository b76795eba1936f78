using System.Text;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml;

/// <summary>Writes <typeparamref name="T"/> as an XML document (UTF-8) in memory, and reads it back.</summary>
public class MemoryXmlSerializer<T>
{
	/// <summary>
	/// XmlSerializer generates its code once per type; the static field reuses it.
	/// </summary>
	private static readonly XmlSerializer Serializer = new(typeof(T));

	public string Serialize(T value)
	{
		using var stream = new MemoryStream();
		// The inner using closes and flushes the writer before ToArray reads the bytes;
		// UTF8Encoding(false) writes no BOM.
		using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
		{
			Serializer.Serialize(writer, value);
		}

		return Encoding.UTF8.GetString(stream.ToArray());
	}

	public T Deserialize(string xml)
	{
		using var reader = new StringReader(xml);
		return (T)Serializer.Deserialize(reader)!;
	}
}
