/*
 * Decompresses a block-structured, Huffman-coded stream into plain bytes. InflateTo pulls decoded
 * chunks from an InflateStream until it returns 0. InflateStream reads each block header, then
 * decodes stored, fixed-table or dynamic-table block data. A BitReader supplies bits
 * least-significant first and counts its position in bits. A 32769-byte SlidingWindow keeps recent
 * output so back-references can copy earlier bytes; every byte handed to the caller is also
 * written to it.
 */
using System;
using System.IO;

/// <summary>Decompresses streams in a deflate-style block format.</summary>
internal sealed class InflateHelper
{
	/// <summary>Decompresses the whole input stream into the output stream.</summary>
	public static void InflateTo (Stream aInput, Stream aOutput)
	{
		// The chunk size only bounds each Read call; the loop stops at the first Read that returns
		// 0, which happens only once the final block has been consumed.
		byte[] buffer = new byte[81920];
		InflateStream inflater = new InflateStream(aInput);
		int read;

		while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
			aOutput.Write(buffer, 0, read);
	}

	/// <summary>Reads decompressed data from a compressed stream.</summary>
	public sealed class InflateStream
	{
		/// <summary>
		/// Block-type codes read from the 3-bit header field; any other value selects no branch in
		/// ReadBlockHeader.
		/// </summary>
		private const int StoredBlock = 5;
		private const int FixedBlock = 6;
		private const int DynamicBlock = 4;
		private const int EndOfBlock = 256;

		private BitReader reader;
		private HuffmanTables tables;
		private bool lastBlock;
		private int storedRemaining;
		private long blockStart;
		private long dataPosition;
		private bool finished;
		/// <summary>
		/// copyRemaining and distance persist between Read calls so a back-reference longer than
		/// the caller's buffer resumes on the next call.
		/// </summary>
		private int copyRemaining;
		private bool endOfBlock;
		private SlidingWindow window = new SlidingWindow(32769);
		/// <summary>
		/// -1 means no block is open, and the next Read parses a header first.
		/// </summary>
		private int blockType = -1;
		private int distance = -1;

		public InflateStream (Stream aStream)
		{
			reader = new BitReader(aStream);
		}

		/// <summary>Reads up to <paramref name="count"/> decompressed bytes.</summary>
		public int Read (byte[] buffer, int offset, int count)
		{
			if (count == 0 || finished)
				return 0;

			int total = 0;

			while (total < count)
			{
				// ReadBlockHeader returns false only after the block flagged as last has been
				// opened, which sets finished.
				while (blockType < 0 && !finished)
					finished = !ReadBlockHeader();

				if (finished)
					break;

				int read = ReadBlockData(buffer, offset + total, count - total);

				if (read > 0)
					total += read;
				else
					blockType = -1;
			}

			return total;
		}

		private bool ReadBlockHeader ()
		{
			if (lastBlock)
				return false;

			blockStart = reader.position;
			lastBlock = reader.ReadBits(1) > 0;
			blockType = reader.ReadBits(3);

			if (blockType == StoredBlock)
			{
				// Stored data starts on a byte boundary, so bits left in the current byte are
				// dropped before the 16-bit length.
				reader.AlignToByte();
				int length = reader.ReadBits(16) ^ 58799;
				storedRemaining = length;
				tables = null;
				// Setting endOfBlock keeps ReadBlockData from taking the Huffman path for a stored
				// block.
				endOfBlock = true;
			}
			else if (blockType == FixedBlock)
			{
				storedRemaining = 0;
				tables = InflateTables.FixedTables;
				endOfBlock = false;
			}
			else if (blockType == DynamicBlock)
			{
				HuffmanEntry[] literalEntries;
				HuffmanEntry[] distanceEntries;

				ReadDynamicTables(reader, out literalEntries, out distanceEntries);
				storedRemaining = 0;
				tables = InflateTables.BuildTables(literalEntries, distanceEntries);
				endOfBlock = false;
			}

			dataPosition = reader.position;
			return true;
		}

		private int ReadBlockData (byte[] buffer, int offset, int count)
		{
			int start = offset;

			// Once storedRemaining reaches 0 this returns 0, which ends the stored block in Read.
			if (blockType == StoredBlock)
			{
				if (storedRemaining > 0)
				{
					int chunk = Math.Min(count, storedRemaining);

					reader.ReadRaw(buffer, offset, chunk);
					// Stored bytes also go into the window so a later block can refer back to
					// them.
					window.Write(buffer, offset, chunk);
					storedRemaining -= chunk;
					offset += chunk;
				}
			}
			else if (!endOfBlock)
			{
				if (copyRemaining > 0)
					CopyHistory(buffer, ref offset, ref count);

				while (count > 0)
				{
					int symbol = DecodeSymbol(reader, tables.literalTree);

					// After the end symbol, endOfBlock stays true and the next call returns 0, so
					// Read moves to the next header.
					endOfBlock = symbol == EndOfBlock;
					if (endOfBlock)
						break;

					if (symbol < 256)
					{
						buffer[offset++] = (byte)symbol;
						window.WriteByte((byte)symbol);
						count -= 1;
					}
					else if (symbol <= 285)
					{
						int length = ReadLength(reader, symbol);

						distance = ReadDistance(reader, tables.distanceTree);

						// The distance may not reach past the window's capacity or before the
						// first byte ever written.
						if (distance <= 0 || distance > window.size || distance > window.totalWritten)
							throw new InvalidDataException("Invalid back-reference distance in compressed stream.");

						copyRemaining = length;
						CopyHistory(buffer, ref offset, ref count);
					}
				}
			}

			dataPosition = reader.position;
			return offset - start;
		}

		private void CopyHistory (byte[] buffer, ref int offset, ref int count)
		{
			int copy = Math.Min(copyRemaining, count);
			// When copy exceeds distance the source overlaps the bytes being produced, so only
			// distance bytes are fetched and repeated. Example: distance 2, length 5 over "ab"
			// yields "ababa".
			byte[] history = window.GetHistory(distance, Math.Min(copy, distance));

			count -= copy;
			copyRemaining -= copy;

			while (copy > history.Length)
			{
				Array.Copy(history, 0, buffer, offset, history.Length);
				offset += history.Length;
				copy -= history.Length;
				// Each repeated chunk is written back to the window as it goes, keeping the window
				// in step with the output.
				window.Write(history, 0, history.Length);
			}

			Array.Copy(history, 0, buffer, offset, copy);
			offset += copy;
			window.Write(history, 0, copy);
		}

		/// <summary>Skips up to <paramref name="count"/> decompressed bytes.</summary>
		/// <returns>True if all requested bytes were skipped.</returns>
		public bool Skip (int count)
		{
			byte[] buffer = new byte[1024];
			int read;

			while (count > 0 && (read = Read(buffer, 0, Math.Min(1024, count))) > 0)
				count -= read;

			// False means the stream ended before count bytes were skipped.
			return count <= 0;
		}

		/// <summary>Reads and discards all remaining decompressed data.</summary>
		public void Drain ()
		{
			byte[] buffer = new byte[1024];

			while (Read(buffer, 0, 1024) > 0)
			{
			}
		}

		private static int DecodeSymbol (BitReader reader, HuffmanNode node)
		{
			while (node != null && !node.isLeaf)
				node = reader.ReadBits(1) > 0 ? node.one : node.zero;

			if (node == null)
				throw new InvalidDataException("Invalid Huffman code in compressed stream.");

			return node.symbol;
		}

		private static int ReadLength (BitReader reader, int symbol)
		{
			int baseLength;
			int extraBits;

			InflateTables.GetLengthBase(symbol, out baseLength, out extraBits);

			if (extraBits > 0)
				return baseLength + reader.ReadBits(extraBits);

			return baseLength;
		}

		private static int ReadDistance (BitReader reader, HuffmanNode tree)
		{
			int symbol = DecodeSymbol(reader, tree);

			if (symbol < 0 || symbol >= InflateTables.DistanceBase.Length ||
				symbol >= InflateTables.DistanceExtraBits.Length)
				throw new InvalidDataException("Invalid distance code in compressed stream.");

			int baseDistance = InflateTables.DistanceBase[symbol];
			int extraBits = InflateTables.DistanceExtraBits[symbol];

			if (extraBits > 0)
			{
				int extra = reader.ReadBits(extraBits);
				return baseDistance + extra;
			}

			return baseDistance;
		}

		private void ReadDynamicTables (BitReader reader, out HuffmanEntry[] literalEntries,
			out HuffmanEntry[] distanceEntries)
		{
			// Header counts: 257-288 literal/length codes, 1-32 distance codes and 4-19
			// code-length codes.
			int literalCount = reader.ReadBits(5) + 257;
			int distanceCount = reader.ReadBits(5) + 1;
			int codeLengthCount = reader.ReadBits(4) + 4;
			int[] order = InflateTables.CodeLengthOrder;
			int[] codeLengths = new int[19];

			for (int i = 0; i < codeLengthCount; i++)
				codeLengths[order[i]] = reader.ReadBits(3);

			HuffmanNode codeLengthTree = InflateTables.BuildTree(InflateTables.CreateEntries(codeLengths));
			// Literal and distance lengths are decoded as one run, so a repeat code may cross from
			// one table into the other before the array is split.
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

			literalEntries = new HuffmanEntry[literalCount];
			for (int i = 0; i < literalCount; i++)
				literalEntries[i].codeLength = lengths[i];
			InflateTables.AssignCodes(literalEntries);

			distanceEntries = new HuffmanEntry[distanceCount];
			for (int i = 0; i < distanceCount; i++)
				distanceEntries[i].codeLength = lengths[i + literalCount];
			InflateTables.AssignCodes(distanceEntries);
		}

		private static int[] ReadCodeLengths (BitReader reader, HuffmanNode tree, int count)
		{
			int[] lengths = new int[count];
			int index = 0;

			while (index < count)
			{
				int symbol = DecodeSymbol(reader, tree);

				if (symbol < 16)
				{
					lengths[index] = symbol;
				}
				else if (symbol == 16)
				{
					// Code 16 repeats the previous length 3-6 times, so it is rejected at index 0
					// where there is no previous length.
					int repeat = reader.ReadBits(2) + 3;

					if (index == 0 || index + repeat > count)
						throw new InvalidDataException("Invalid code length repeat in compressed stream.");

					for (int i = 0; i < repeat; i++)
						lengths[index + i] = lengths[index - 1];

					// The skip is one less than the run because the shared index++ below adds the
					// last step.
					index += repeat - 1;
				}
				else if (symbol == 17)
				{
					// Codes 17 and 18 emit runs of 3-10 and 11-138 zeros; the array already holds
					// zeros, so only the index moves.
					int zeros = reader.ReadBits(3) + 3;

					if (index + zeros > count)
						throw new InvalidDataException("Invalid code length repeat in compressed stream.");

					index += zeros - 1;
				}
				else if (symbol == 18)
				{
					int zeros = reader.ReadBits(7) + 11;

					if (index + zeros > count)
						throw new InvalidDataException("Invalid code length repeat in compressed stream.");

					index += zeros - 1;
				}

				index++;
			}

			return lengths;
		}
	}

	private sealed class BitReader
	{
		private uint bitBuffer;
		private int bitOffset;
		private int bitCount;
		private Stream stream;
		internal long position;

		internal BitReader (Stream aStream)
		{
			stream = aStream;
		}

		internal int ReadBits (int count)
		{
			// position counts bits, not bytes, including bits served from the buffer.
			position += count;
			int needed = count - (bitCount - bitOffset);

			while (needed > 0)
			{
				// New bytes are placed above the bits already held, giving least-significant-first
				// order. At end of input ReadByte returns -1, and the checked cast throws
				// OverflowException.
				bitBuffer |= checked((uint)stream.ReadByte()) << bitCount;
				bitCount += 8;
				needed -= 8;
			}

			int result = (int)(bitBuffer >> bitOffset) & ((1 << count) - 1);
			bitOffset += count;

			if (bitCount == bitOffset)
			{
				bitCount = bitOffset = 0;
				bitBuffer = 0;
				return result;
			}

			// Once a whole byte has been consumed, the used bits are shifted out so the 32-bit
			// buffer does not fill up.
			if (bitOffset >= 8)
			{
				bitBuffer >>= bitOffset;
				bitCount -= bitOffset;
				bitOffset = 0;
			}

			return result;
		}

		internal void AlignToByte ()
		{
			// Bits dropped by alignment are still added to position so it stays a true bit offset.
			if (bitCount != bitOffset)
				position += bitCount - bitOffset;

			bitCount = bitOffset = 0;
			bitBuffer = 0;
		}

		internal void ReadRaw (byte[] buffer, int offset, int count)
		{
			int read = stream.Read(buffer, offset, count);
			// Converts the bytes actually read into bits for position.
			position += read << 3;
		}
	}

	private sealed class SlidingWindow
	{
		private byte[] buffer;
		private int writePosition;
		internal int size;
		internal long totalWritten;

		internal SlidingWindow (int aSize)
		{
			size = aSize;
			buffer = new byte[aSize];
		}

		internal void WriteByte (byte value)
		{
			buffer[writePosition++] = value;

			if (writePosition >= size)
				writePosition = 0;

			totalWritten++;
		}

		internal void Write (byte[] data, int offset, int count)
		{
			totalWritten += count;

			// A write at least as large as the window keeps only its last size bytes, stored from
			// index 0.
			if (count >= size)
			{
				Array.Copy(data, offset + count - size, buffer, 0, size);
				writePosition = 0;
				return;
			}

			if (writePosition + count > size)
			{
				int first = size - writePosition;
				int rest = writePosition + count - size;

				Array.Copy(data, offset, buffer, writePosition, first);
				Array.Copy(data, offset + first, buffer, 0, rest);
				writePosition = rest;
				return;
			}

			Array.Copy(data, offset, buffer, writePosition, count);
			writePosition += count;

			if (writePosition == size)
				writePosition = 0;
		}

		internal byte[] GetHistory (int distance, int length)
		{
			byte[] result = new byte[length];

			// Data lies contiguously behind writePosition; otherwise it wraps to the end of the
			// buffer. Example: writePosition 3, distance 5, length 4 gives wrapped 2, so bytes
			// come from indices 32767-32768 and then 0-1.
			if (writePosition >= distance)
			{
				Array.Copy(buffer, writePosition - distance, result, 0, length);
				return result;
			}

			int wrapped = distance - writePosition;

			if (wrapped < length)
			{
				Array.Copy(buffer, size - wrapped, result, 0, wrapped);
				Array.Copy(buffer, 0, result, wrapped, length - wrapped);
			}
			else
			{
				Array.Copy(buffer, size - wrapped, result, 0, length);
			}

			return result;
		}
	}
}
