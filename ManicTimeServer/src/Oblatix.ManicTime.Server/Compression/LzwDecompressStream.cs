/*
 * Decompresses a bit-packed sequence of blocks, each holding either raw stored bytes or tree-coded
 * literals and back-references, and copies the output to another stream. CopyTo calls
 * LzwDecompressInternalStream.Read in a loop. Read pulls headers and data through
 * RawDecompressStream, which reads bits least significant first, and records every output byte in
 * OutputWindow so later back-references can copy from it. State carries across Read calls, so an
 * unfinished block, leftover stored bytes or a half-copied match resume where the last call
 * stopped. The stream ends once the block flagged as final has been fully read.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace Oblatix.ManicTime.Server.Compression
{
    /// <summary>
    /// Decode a Huffman and LZ77 encoded stream.
    /// </summary>
    internal sealed class LzwDecompressStream
    {
        /// <summary>
        /// Copy bytes from one stream to another.
        /// </summary>
        public static void CopyTo(Stream source, Stream destination)
        {
            // Any buffer size works, because Read fills as much as it can and returns 0 only when
            // nothing is left.
            var buffer = new byte[81920];
            var decompressionStream = new LzwDecompressInternalStream(source);

            while (true)
            {
                int read = decompressionStream.Read(buffer, 0, buffer.Length);
                // Zero means the final block is exhausted; Read never returns a negative count.
                if (read <= 0)
                    break;
                destination.Write(buffer, 0, read);
            }
        }

        public sealed class LzwDecompressInternalStream
        {
            /// <summary>
            /// Block type values compared against the four bits read after the final-block flag.
            /// </summary>
            private const int StoredBlock = 14;
            private const int FixedBlock = 13;
            private const int DynamicBlock = 5;
            /// <summary>
            /// Literal/length symbols below this value are bytes, this value ends a block, and
            /// values up to LastLengthSymbol start a back-reference.
            /// </summary>
            private const int EndOfBlockSymbol = 256;
            private const int LastLengthSymbol = 285;
            /// <summary>
            /// The 16 bits after a stored header are XORed with this key to give the byte count.
            /// </summary>
            private const int StoredLengthKey = 0x12CE;

            private RawDecompressStream input;
            private HuffmanTrees trees;
            private bool isFinalBlock;
            /// <summary>
            /// Bytes of the current stored block not yet returned; when it reaches zero the block
            /// yields nothing and a new header is read.
            /// </summary>
            private int storedBytesRemaining;
            /// <summary>
            /// Bit positions in the input, taken at the start of the current block and after the
            /// latest header or data read.
            /// </summary>
            private long blockStartPosition;
            private long lastPosition;
            private bool endOfStream;
            /// <summary>
            /// Bytes of a back-reference still owed when the caller's buffer filled mid-match; the
            /// next ReadBlockData finishes them first.
            /// </summary>
            private int matchBytesRemaining;
            /// <summary>
            /// Set by the end-of-block symbol; a stored block sets it at once because it contains
            /// no symbols.
            /// </summary>
            private bool endOfBlock;
            /// <summary>
            /// History window of 32769 bytes; distances must be below its size, so the largest
            /// accepted is 32768.
            /// </summary>
            private OutputWindow window = new OutputWindow(32769);
            /// <summary>
            /// -1 means a header must be read before any more data.
            /// </summary>
            private int blockType = -1;
            /// <summary>
            /// Kept together with matchBytesRemaining so that a split match resumes from the same
            /// offset.
            /// </summary>
            private int distance = -1;

            public LzwDecompressInternalStream(Stream source)
            {
                input = new RawDecompressStream(source);
            }

            /// <summary>
            /// Fills up to count bytes across block boundaries and returns fewer only when the
            /// stream ends; a count of 0 returns 0 at once.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                if (count == 0 || endOfStream)
                    return 0;

                int total = 0;
                while (total < count)
                {
                    // Headers are read only between blocks; false from ReadBlockHeader means the
                    // final block is done.
                    while (blockType < 0 && !endOfStream)
                        endOfStream = !ReadBlockHeader();

                    if (endOfStream)
                        break;

                    // count - total is always positive here, so 0 means the block is finished and
                    // blockType is cleared to force the next header.
                    int read = ReadBlockData(buffer, offset + total, count - total);
                    if (read > 0)
                        total += read;
                    else
                        blockType = -1;
                }
                return total;
            }

            private bool ReadBlockHeader()
            {
                // The flag was set by the previous header, so reaching this point means the final
                // block's data is used up.
                if (isFinalBlock)
                    return false;

                // Position is counted in bits, not bytes.
                blockStartPosition = input.Position;
                isFinalBlock = input.ReadBits(1) > 0;
                blockType = input.ReadBits(4);

                if (blockType == StoredBlock)
                {
                    // Stored data starts on a byte boundary. After the 16-bit length the bit
                    // buffer is empty, which lets ReadBytes read straight from the source.
                    input.AlignToByte();
                    int length = input.ReadBits(16) ^ StoredLengthKey;
                    storedBytesRemaining = length;
                    trees = null;
                    endOfBlock = true;
                }
                else if (blockType == FixedBlock)
                {
                    storedBytesRemaining = 0;
                    // Uses the shared Pako.StaticTrees, so no tree description is read from the
                    // input.
                    trees = Pako.StaticTrees;
                    endOfBlock = false;
                }
                else if (blockType == DynamicBlock)
                {
                    HuffmanCode[] literalCodes;
                    HuffmanCode[] distanceCodes;
                    ReadDynamicTrees(input, out literalCodes, out distanceCodes);
                    storedBytesRemaining = 0;
                    trees = Pako.BuildTrees(literalCodes, distanceCodes);
                    endOfBlock = false;
                }

                lastPosition = input.Position;
                return true;
            }

            /// <summary>
            /// Returns the number of bytes written for the current block; 0 for a positive count
            /// means the block has nothing left.
            /// </summary>
            private int ReadBlockData(byte[] buffer, int offset, int count)
            {
                int start = offset;

                if (blockType == StoredBlock)
                {
                    if (storedBytesRemaining > 0)
                    {
                        int length = Math.Min(count, storedBytesRemaining);
                        input.ReadBytes(buffer, offset, length);
                        // Stored bytes also go into the window, so back-references in later blocks
                        // can reach them.
                        window.Write(buffer, offset, length);
                        storedBytesRemaining -= length;
                        count -= length;
                        offset += length;
                    }
                }
                else if (!endOfBlock)
                {
                    // A leftover match has to be finished before new symbols are decoded,
                    // otherwise its remaining bytes would be dropped.
                    if (matchBytesRemaining > 0)
                        CopyMatch(buffer, ref offset, ref count);

                    if (count > 0)
                    {
                        do
                        {
                            int symbol = DecodeSymbol(input, trees.Literals);
                            // After a break the bytes already produced are returned; the next call
                            // sees endOfBlock, returns 0, and Read moves on.
                            endOfBlock = symbol == EndOfBlockSymbol;
                            if (endOfBlock)
                                break;

                            if (symbol < EndOfBlockSymbol)
                            {
                                buffer[offset++] = (byte)symbol;
                                window.WriteByte((byte)symbol);
                                count -= 1;
                                continue;
                            }

                            if (symbol <= LastLengthSymbol)
                            {
                                int length = ReadLength(input, symbol);
                                int matchDistance = ReadDistance(input, trees.Distances);
                                // The distance must be positive, inside the window and no larger
                                // than the total output so far, so copying reads only written
                                // history.
                                if (matchDistance <= 0 || matchDistance >= window.size || matchDistance > window.totalWritten)
                                    throw new InvalidDataException("Invalid back-reference distance.");
                                distance = matchDistance;
                                matchBytesRemaining = length;
                                // A short buffer gets only part of the match; the rest waits in
                                // matchBytesRemaining, and count becomes 0, which ends the loop.
                                CopyMatch(buffer, ref offset, ref count);
                            }
                        } while (count > 0);
                    }
                }

                lastPosition = input.Position;
                return offset - start;
            }

            /// <summary>
            /// Copies the smaller of matchBytesRemaining and count, starting distance bytes back.
            /// When the distance is shorter than the length, the fetched chunk repeats: distance 2
            /// and length 5 fetch "ab" and emit ab, ab, a, giving ababa. Each chunk is written back
            /// to the window, so a match resumed on a later call still continues the pattern.
            /// </summary>
            private void CopyMatch(byte[] buffer, ref int offset, ref int count)
            {
                int length = Math.Min(matchBytesRemaining, count);
                // Capping at distance keeps GetBytes inside bytes that are already in the window.
                byte[] match = window.GetBytes(distance, Math.Min(length, distance));
                count = count - length;
                matchBytesRemaining -= length;

                while (length > match.Length)
                {
                    Array.Copy(match, 0, buffer, offset, match.Length);
                    offset = offset + match.Length;
                    length -= match.Length;
                    window.Write(match, 0, match.Length);
                }

                Array.Copy(match, 0, buffer, offset, length);
                offset = offset + length;
                window.Write(match, 0, length);
            }

            /// <summary>
            /// Decodes and discards count bytes in pieces of at most 1024, returning false if the
            /// stream ends first; Skip(3000) reads 1024, 1024 and 952.
            /// </summary>
            public bool Skip(int count)
            {
                byte[] buffer = new byte[1024];
                int read;
                while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
                    count -= read;
                return count <= 0;
            }

            public void SkipToEnd()
            {
                byte[] buffer = new byte[1024];
                while (Read(buffer, 0, 1024) > 0)
                {
                }
            }

            /// <summary>
            /// Walks from the root one bit at a time, taking One for 1 and Zero for 0, until it
            /// reaches a leaf; a missing child means the bits match no code.
            /// </summary>
            private static int DecodeSymbol(RawDecompressStream reader, HuffmanNode node)
            {
                while (node != null && !node.IsLeaf)
                    node = reader.ReadBits(1) > 0 ? node.One : node.Zero;
                if (node == null)
                    throw new InvalidDataException("Invalid Huffman code.");
                return node.Symbol;
            }

            /// <summary>
            /// The extra bits, read as an unsigned number, are added to the base length that
            /// Pako.GetLengthBase gives for the symbol.
            /// </summary>
            private static int ReadLength(RawDecompressStream reader, int symbol)
            {
                int baseLength;
                int extraBits;
                Pako.GetLengthBase(symbol, out baseLength, out extraBits);
                if (extraBits > 0)
                    return baseLength + reader.ReadBits(extraBits);
                return baseLength;
            }

            private static int ReadDistance(RawDecompressStream reader, HuffmanNode tree)
            {
                int symbol = DecodeSymbol(reader, tree);
                // The symbol indexes both tables, so it must be in range for each.
                if (symbol < 0 || symbol >= Pako.DistanceBase.Length || symbol >= Pako.DistanceExtraBits.Length)
                    throw new InvalidDataException("Invalid distance symbol.");
                int baseDistance = Pako.DistanceBase[symbol];
                int extraBits = Pako.DistanceExtraBits[symbol];
                if (extraBits <= 0)
                    return baseDistance;
                int extra = reader.ReadBits(extraBits);
                return baseDistance + extra;
            }

            /// <summary>
            /// Reads counts of 257–288 literal/length codes, 1–32 distance codes and 4–19
            /// code-length codes, then 3-bit lengths in Pako.CodeLengthOrder; entries not listed
            /// stay 0.
            /// </summary>
            private void ReadDynamicTrees(RawDecompressStream reader, out HuffmanCode[] literalCodes, out HuffmanCode[] distanceCodes)
            {
                int literalCount = reader.ReadBits(5) + 257;
                int distanceCount = reader.ReadBits(5) + 1;
                int codeLengthCount = reader.ReadBits(4) + 4;
                int[] order = Pako.CodeLengthOrder;
                int[] codeLengths = new int[19];
                for (int i = 0; i < codeLengthCount; i++)
                    codeLengths[order[i]] = reader.ReadBits(3);

                HuffmanNode codeLengthTree = Pako.BuildTree(Pako.BuildCodes(codeLengths));
                // Both alphabets are read as one run, so a repeat can carry on from the last
                // literal length into the distance lengths.
                int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

                literalCodes = new HuffmanCode[literalCount];
                for (int i = 0; i < literalCount; i++)
                    literalCodes[i].Length = lengths[i];
                Pako.AssignCodes(literalCodes);

                distanceCodes = new HuffmanCode[distanceCount];
                for (int i = 0; i < distanceCount; i++)
                    distanceCodes[i].Length = lengths[i + literalCount];
                Pako.AssignCodes(distanceCodes);
            }

            /// <summary>
            /// Symbols 0–15 are lengths. 16 repeats the previous length 3–6 times, 17 skips 3–10
            /// entries and 18 skips 11–138 entries, and skipped entries stay 0 from array
            /// initialisation.
            /// </summary>
            private static int[] ReadCodeLengths(RawDecompressStream reader, HuffmanNode tree, int count)
            {
                int[] lengths = new int[count];
                for (int i = 0; i < count; i++)
                {
                    int symbol = DecodeSymbol(reader, tree);
                    if (symbol < 16)
                    {
                        lengths[i] = symbol;
                    }
                    else if (symbol == 16)
                    {
                        int repeat = reader.ReadBits(2) + 3;
                        // A repeat needs a previous length, and no run may go past count.
                        if (i == 0 || i + repeat > count)
                            throw new InvalidDataException("Invalid code length repeat.");
                        for (int j = 0; j < repeat; j++)
                            lengths[i + j] = lengths[i - 1];
                        // With the loop's i++, i advances by repeat: at i = 5 a repeat of 4 fills
                        // 5 through 8, and the next symbol goes to 9.
                        i += repeat - 1;
                    }
                    else if (symbol == 17)
                    {
                        int zeros = reader.ReadBits(3) + 3;
                        if (i + zeros > count)
                            throw new InvalidDataException("Invalid code length repeat.");
                        // At i = 5, an extra value of 2 gives 5 zeros covering 5 through 9, and i
                        // resumes at 10.
                        i += zeros - 1;
                    }
                    else if (symbol == 18)
                    {
                        int zeros = reader.ReadBits(7) + 11;
                        if (i + zeros > count)
                            throw new InvalidDataException("Invalid code length repeat.");
                        i += zeros - 1;
                    }
                }
                return lengths;
            }
        }

        /// <summary>
        /// Bit reader over the source that takes each byte's bits least significant first; Position
        /// counts every consumed or skipped bit.
        /// </summary>
        private sealed class RawDecompressStream
        {
            /// <summary>
            /// bitBuffer holds loaded bits, bitCount is how many are loaded, and bitIndex is the
            /// next unread bit.
            /// </summary>
            private uint bitBuffer;
            private int bitIndex;
            private int bitCount;
            private Stream stream;
            private long position;

            internal RawDecompressStream(Stream source)
            {
                stream = source;
            }

            /// <summary>
            /// Gets the extract position.
            /// </summary>
            public long Position
            {
                get { return this.position; }
            }

            /// <summary>
            /// Loads whole bytes above the loaded bits until count bits are available, then returns
            /// them as the low bits. With bitCount 8, bitIndex 5 and count 6, one byte is loaded
            /// (bitCount 16) and bits 5–10 are returned. bitIndex then becomes 11, and the buffer
            /// shifts down to bitCount 5, bitIndex 0.
            /// </summary>
            internal int ReadBits(int count)
            {
                position += count;
                for (int needed = count - (bitCount - bitIndex); needed > 0; needed -= 8)
                {
                    // At end of input ReadByte returns -1, and the checked cast then throws
                    // OverflowException.
                    bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
                    bitCount += 8;
                }

                int result = (int)(bitBuffer >> bitIndex) & ((1 << count) - 1);
                bitIndex += count;

                // Once every loaded bit is consumed the buffer is cleared, so the next read begins
                // on a fresh source byte.
                if (bitCount == bitIndex)
                {
                    bitCount = bitIndex = 0;
                    bitBuffer = 0u;
                    return result;
                }

                // Shifting out consumed bits keeps bitIndex below 8, so the unread bits stay at
                // the bottom of the buffer.
                if (bitIndex >= 8)
                {
                    bitBuffer >>= bitIndex;
                    bitCount -= bitIndex;
                    bitIndex = 0;
                }
                return result;
            }

            /// <summary>
            /// Drops the unread bits of the current byte and counts them in Position, so the next
            /// read starts on a byte boundary.
            /// </summary>
            internal void AlignToByte()
            {
                if (bitCount != bitIndex)
                    position += bitCount - bitIndex;
                bitCount = bitIndex = 0;
                bitBuffer = 0u;
            }

            /// <summary>
            /// Reads straight from the source past the bit buffer, so it is correct only when that
            /// buffer is empty. ReadExactly throws if the source ends early.
            /// </summary>
            internal void ReadBytes(byte[] buffer, int offset, int count)
            {
                stream.ReadExactly(buffer, offset, count);
                position += count << 3;
            }
        }

        /// <summary>
        /// Circular history of recent output. writePosition is the next slot, and totalWritten
        /// counts every byte ever written, which limits how far back a reference may reach.
        /// </summary>
        private sealed class OutputWindow
        {
            private byte[] buffer;
            private int writePosition;
            internal int size;
            internal long totalWritten;

            internal OutputWindow(int size)
            {
                this.size = size;
                buffer = new byte[size];
            }

            internal void WriteByte(byte value)
            {
                buffer[writePosition++] = value;
                if (writePosition >= size)
                    writePosition = 0;
                totalWritten++;
            }

            internal void Write(byte[] data, int offset, int count)
            {
                totalWritten += count;

                // A write at least as long as the window keeps only its last size bytes, filling
                // the buffer from index 0.
                if (count >= size)
                {
                    Array.Copy(data, offset + count - size, buffer, 0, size);
                    writePosition = 0;
                    return;
                }

                // Wrapping write: size 32769, writePosition 32760 and count 20 put 9 bytes at the
                // end and 11 at the start, leaving writePosition at 11.
                if (writePosition + count > size)
                {
                    int firstPart = size - writePosition;
                    int secondPart = writePosition + count - size;
                    Array.Copy(data, offset, buffer, writePosition, firstPart);
                    Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
                    writePosition = secondPart;
                    return;
                }

                Array.Copy(data, offset, buffer, writePosition, count);
                writePosition += count;
                if (writePosition == size)
                    writePosition = 0;
            }

            /// <summary>
            /// Returns length bytes starting distance back from writePosition; callers keep length
            /// at or below distance, so the result lies within written history.
            /// </summary>
            internal byte[] GetBytes(int distance, int length)
            {
                byte[] result = new byte[length];
                if (writePosition >= distance)
                {
                    Array.Copy(buffer, writePosition - distance, result, 0, length);
                    return result;
                }

                // Here the start lies tail bytes before the end of the buffer: writePosition 10,
                // distance 30 and length 25 give a tail of 20, so 20 bytes come from size - 20 and
                // 5 from index 0.
                int tail = distance - writePosition;
                if (tail < length)
                {
                    Array.Copy(buffer, size - tail, result, 0, tail);
                    Array.Copy(buffer, 0, result, tail, length - tail);
                }
                else
                {
                    Array.Copy(buffer, size - tail, result, 0, length);
                }
                return result;
            }
        }
    }
}
