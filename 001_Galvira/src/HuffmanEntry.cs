/// <summary>An entry of a Huffman code table.</summary>
internal struct HuffmanEntry
{
	/// <summary>
	/// Either length field may hold the bit length of a Huffman code; only codeLength is filled in
	/// by the shown reader.
	/// </summary>
	public int bitLength;
	public int codeLength;
}
