/*
 * Builds a solid-colour rectangle as a complete PNG file in memory. CreateRectangle turns the
 * colour into one RGBA pixel and repeats it into a row. It compresses that row once per image line
 * with zlib. WriteChunk then writes the header, data and end chunks, each followed by a checksum
 * taken from CrcTable.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace Oblatix.ManicTime.Shared.ImageServiceProvider;

/// <summary>Writes the images as PNG (8-bit RGBA, no filter).</summary>
public class PngImageServiceProvider : IImageServiceProvider
{
	private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
	/// <summary>
	/// Lookup table for the chunk checksum in WriteChunk, one entry per byte value, built once per
	/// process.
	/// </summary>
	private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
	{
		var c = (uint)n;
		for (var k = 0; k < 8; k++)
		{
			c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
		}

		return c;
	}).ToArray();

	public byte[] CreateRectangle(int width, int height, string? color)
	{
		// A null colour gives a fully transparent pixel. Otherwise the first six characters must
		// be hex pairs for red, green and blue, alpha is 255, and a shorter string throws.
		var pixel = color == null
			? new byte[] { 0, 0, 0, 0 }
			: new[]
			{
				byte.Parse(color.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				byte.Parse(color.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				byte.Parse(color.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
				(byte)255
			};

		// Bytes 10 to 12 stay zero, selecting compression, filter and interlace method 0.
		var header = new byte[13];
		BinaryPrimitives.WriteInt32BigEndian(header, width);
		BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
		header[8] = 8; // bit depth
		header[9] = 6; // RGBA

		var data = new MemoryStream();
		// leaveOpen keeps data usable after this stream is disposed; disposal flushes the
		// compressed tail, so data.ToArray must come after this block.
		using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, true))
		{
			// Each row begins with filter byte 0 (none); width 3 gives 1 + 12 = 13 bytes.
			var row = new byte[1 + width * 4];
			for (var x = 0; x < width; x++)
			{
				pixel.CopyTo(row, 1 + x * 4);
			}

			for (var y = 0; y < height; y++)
			{
				zlib.Write(row);
			}
		}

		var png = new MemoryStream();
		png.Write(Signature);
		WriteChunk(png, "IHDR", header);
		WriteChunk(png, "IDAT", data.ToArray());
		WriteChunk(png, "IEND", Array.Empty<byte>());
		return png.ToArray();
	}

	private static void WriteChunk(Stream stream, string type, byte[] data)
	{
		var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
		var buffer = new byte[4];
		BinaryPrimitives.WriteInt32BigEndian(buffer, data.Length);
		stream.Write(buffer);
		stream.Write(typeAndData);
		// The checksum covers type and data but not the length.
		var crc = typeAndData.Aggregate(0xFFFFFFFF, (c, b) => CrcTable[(c ^ b) & 0xFF] ^ (c >> 8)) ^ 0xFFFFFFFF;
		BinaryPrimitives.WriteUInt32BigEndian(buffer, crc);
		stream.Write(buffer);
	}
}
