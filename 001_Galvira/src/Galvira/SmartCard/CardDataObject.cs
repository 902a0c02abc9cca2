/*
 * Reads and writes tag-length-value data objects in three encodings: a simple form with one-byte
 * tags and an 0xFF escape for two-byte lengths, BER with up to three tag bytes and up to two
 * length bytes, and a ZkaNotepadF0 variant of BER. A CardDataObject holds either raw value bytes
 * or, if it is constructed, a CardDataObjectList of children, and it never switches between the
 * two after construction. Parsing is a byte-at-a-time state machine that moves offset and
 * remaining-length counters passed by ref, so the list parser and nested objects consume one
 * buffer in turn. Generation walks the tree the other way, sizing each node with ComputeTotalSize
 * before copying child encodings into one array.
 */
using System;
using System.Collections;
using System.Text;

namespace Galvira.SmartCard
{
	//
	//  CardDataObject
	//

	public class CardDataObject
	{
		private int tTag;
		private byte[]  abValue;  // note: may be null too!
		/// <summary>
		/// Set only by the constructed-object constructor, so it fixes for the object's lifetime
		/// whether value bytes may be assigned.
		/// </summary>
		private CardDataObjectList tList;  // != null for constructed objects

		public int Tag {
			get  {  return tTag;  }
			set  {
				if (value <= 0 || value > 0xFFFFFF)
					throw new ArgumentOutOfRangeException();
				tTag = value;
			}
		}

		public int Length  {
			get  {
				// A null value and a constructed object both report 0 here; a constructed object's
				// encoded size comes from ComputeTotalSize instead.
				if (abValue != null)
					return abValue.Length;
				return 0;
			}
		}

		public byte[] Value {
			get  {
				return abValue;
			}
			set {
				if (value != null && value.Length > 0xFFFF)
					throw new ArgumentOutOfRangeException();
				// Value bytes and a child list are exclusive; assigning bytes to a constructed
				// object would leave them ignored by Generate.
				if (tList != null) // cannot contain value bytes!
					throw new InvalidOperationException();
				abValue = value;
			}
		}

		// up to 4 bytes big-endian signed integer
		public int GetIntegerValue()
		{
			if (abValue == null)
				return 0;
			int nLength = abValue.Length;
			if (nLength > 4)
				throw new FormatException();
			int nResult = 0;
			for (int ii = 0; ii < nLength; ii++) {
				// The first byte is sign-extended through sbyte and later bytes are shifted in
				// unsigned, e.g. FF 01 gives -1, then -256, then -255.
				if (ii == 0)
					nResult = (sbyte)abValue[0];
				else {
					nResult <<= 8;
					nResult += abValue[ii];
				}
			}
			return nResult;
		}

		// 1..4 bytes little-endian bit string
		public int GetBitStringValue()
		{
			if (abValue == null)
				return 0;
			int nLength = abValue.Length;
			if (nLength > 4)
				throw new FormatException();
			int nResult = 0;
			for (int ii = 0; ii < nLength; ii++) {
				// Byte ii lands at bit 8*ii, e.g. 01 02 gives 0x0201 = 513; a fourth byte of 0x80
				// or more makes the result negative.
				nResult |= (abValue[ii] << (ii << 3));
			}
			return nResult;
		}

		// plain simple string
		public string GetStringValue(Encoding aEncoding)
		{
			if (aEncoding == null)
				throw new ArgumentNullException();

			if (abValue == null)
				return null;

			// A parsed zero-length value is stored as null, so it reads back as null rather than
			// an empty string.
			return aEncoding.GetString(abValue, 0, abValue.Length);
		}

		public void SetStringValue(Encoding aEncoding, string sValue)
		{
			if (aEncoding == null)
				throw new ArgumentNullException();
			if (tList != null) // cannot contain value bytes!
				throw new InvalidOperationException();

			if (sValue == null) {
				abValue = null;
			}
			else {
				abValue = aEncoding.GetBytes(sValue);
			}
		}

		public CardDataObjectList List {
			get  {  return tList;  }
		}

		public bool IsConstructed {
			get  {  return tList != null;  }
		}

		public int ComputeTotalSize(CardDataObjectEncoding nEncoding)
		{
			int nVLength = _ComputeVLength(nEncoding);

			int nTagLength = _ComputeTagLength(nEncoding);
			int nLenLength = _ComputeLenLength(nEncoding, nVLength);

			// For a constructed object the value length is the summed size of all children, so the
			// length field depends on the whole subtree.
			return (nTagLength + nLenLength + nVLength);
		}

		public CardDataObject(
				int nTag,  // 1..FF FFFF
				byte[] vbValue)  // max FFFF bytes
		{
			// check parameters
			if (nTag <= 0 || nTag > 0xFFFFFF || vbValue != null && vbValue.Length > 0xFFFF)
				throw new ArgumentOutOfRangeException();

			// assign simple fields
			tTag = nTag;
			// A null value is allowed and is encoded as length zero.
			this.abValue = vbValue;
			tList = null;
		}

		public CardDataObject(int nTag)
		{
			if (nTag <= 0 || nTag > 0xFFFFFF)
				throw new ArgumentOutOfRangeException();
			tTag = nTag;
			abValue = null;
			// Starts with an empty child list; children are added through List afterwards.
			tList = new CardDataObjectList();
		}

		public static CardDataObject Parse(
				byte[] vbData,
				ref int nOffset,
				ref int nLength,
				CardDataObjectEncoding nEncoding)
		{
			if (vbData == null)
				throw new ArgumentNullException();

			// Offset and length describe a window inside vbData; both are updated through ref so
			// the caller continues after this object.
			if (nOffset < 0 || nLength < 0 || nLength > 0xFFFF)
				throw new ArgumentOutOfRangeException();

			if (nOffset > vbData.Length ||
				nOffset + nLength > vbData.Length)
				throw new ArgumentOutOfRangeException();

			ParseState nState = ParseState.Initial;
			int nTag = 0;
			int nVLen = 0, nCL = 0;
			bool fConstructed = false;

			while (nLength > 0)  // one byte at a time, until EOF
			{
				byte bb = vbData[nOffset];

				switch (nState)  {
					case ParseState.Initial:
						// Padding bytes are skipped only before a tag starts; in the simple
						// encoding this makes 0xFF unusable as a tag, matching the 0xFE limit in
						// _ComputeTagLength.
						if (bb == 0x00 || bb == 0xFF)  // skip padding
							break;
						nTag = bb;
						if (nEncoding == CardDataObjectEncoding.Simple)
							nState = ParseState.LengthStart;
						else {
							// Bit 0x20 of the first tag byte marks a constructed object, except
							// that ZkaNotepadF0 treats tag 0xE0 as primitive.
							if (nEncoding == CardDataObjectEncoding.ZkaNotepadF0)
								fConstructed = ((bb & 0x20) != 0 && bb != 0xE0); // special exception for 0xE0 !
							else
								fConstructed = ((bb & 0x20) != 0); // BER
							if ((bb & 0x1F) == 0x1F) // spans two or three bytes!
								nState = ParseState.TagContinuation;
							else
								nState = ParseState.LengthStart;
						}
						break;
					case ParseState.TagContinuation:
						if (bb == 0) // tag cannot start with 0x1F00!;
							throw new FormatException(ResourceStrings.zo(24580));
						nTag <<= 8;
						nTag += bb;
						// A continuation byte with bit 0x80 clear ends the tag, e.g. 9F 02 gives
						// tag 0x9F02; after two continuation bytes with 0x80 set, such as 5F 81
						// 81, the tag would need a fourth byte and is rejected.
						if ((bb & 0x80) == 0)
							nState = ParseState.LengthStart;
						else {
							if (nTag >= 0x010000) // would span more than 3 bytes!
								throw new FormatException(ResourceStrings.zo(24620));
						}
						break;
					case ParseState.LengthStart:
						if (nEncoding == CardDataObjectEncoding.Simple) {
							// Simple lengths are one byte 0..FE, or FF followed by two big-endian
							// bytes.
							if (bb == 0xFF) {
								nCL = 2;
								nState = ParseState.LengthBytes;
							}
							else {
								nVLen = bb;
								nState = ParseState.Content;
							}
						}
						else { // BER
							if ((bb & 0x80) == 0) {
								nVLen = (bb & 0x7F);
								nState = ParseState.Content;
							}
							else {
								// BER long form: the low bits count the length bytes, e.g. 82 01
								// 00 means two bytes giving 256; only one or two bytes are
								// accepted, capping values at 0xFFFF.
								nCL = (bb & 0x7F);
								if (nCL == 0)
									throw new FormatException(ResourceStrings.zo(24682));
								if (nCL > 2)
									throw new FormatException(ResourceStrings.zo(24723));
								nState = ParseState.LengthBytes;
							}
						}
						break;
					case ParseState.LengthBytes:
						nVLen <<= 8;
						nVLen += bb;
						nCL--;
						if (nCL == 0)
							nState = ParseState.Content;
						break;

				} // switch (nState)

				// advance one byte
				nOffset++;
				nLength--;

				// Stops right after the last length byte so that nOffset points at the first value
				// byte.
				if (nState == ParseState.Content)
					break;

			} // while

			// Reaching the end with no tag, whether from an empty window or only padding, yields
			// null, which the list parser uses to stop.
			if (nState == ParseState.Initial)  // as we are at EOF
				return null;

			if (nState != ParseState.Content)
				throw new FormatException(ResourceStrings.zo(24771));

			if (nEncoding == CardDataObjectEncoding.ZkaNotepadF0) {
				// ZkaNotepadF0 lets a value run past the caller's window as long as it stays
				// inside the buffer; nLength is raised so that after subtracting the value length
				// the caller's remaining count is zero.
				if (nVLen > vbData.Length - nOffset)
					throw new FormatException(ResourceStrings.zo(24792));
				if (nVLen > nLength)
					nLength = nVLen;
			}
			else {
				if (nVLen > nLength)
					throw new FormatException(ResourceStrings.zo(24792));
			}

			CardDataObject aResult;

			if (fConstructed) { // recursively parse sub-level
				aResult = new CardDataObject(nTag);
				// The caller's remaining length drops by the value size up front because the child
				// parse consumes those bytes through its own copy of the count, while nOffset
				// moves on through the children.
				nLength -= nVLen;
				aResult.List.Parse(vbData, ref nOffset, ref nVLen, nEncoding);
			}
			else {
				byte[] vb;
				if (nVLen > 0) {
					vb = new byte[nVLen];
					// The value is copied out so the object does not share vbData.
					Buffer.BlockCopy(vbData, nOffset, vb, 0, nVLen);
				}
				else {
					vb = null;
				}
				nOffset += nVLen; // advance internally
				nLength -= nVLen; // adapt remaining length

				aResult = new CardDataObject(nTag, vb);
			}

			return aResult;
		}

		public static CardDataObject Parse(
				byte[] vbData)
		{
			int nOffset = 0;
			int nLen = vbData.Length;
			return Parse(vbData, ref nOffset, ref nLen, CardDataObjectEncoding.BER);
		}

		public static CardDataObject ParseSimple(
				byte[] vbData)
		{
			int nOffset = 0;
			int nLen = vbData.Length;
			return Parse(vbData, ref nOffset, ref nLen, CardDataObjectEncoding.Simple);
		}

		public byte[] Generate(CardDataObjectEncoding nEncoding)
		{
			byte[] vbValue;
			if (tList != null)
				vbValue = tList.Generate(nEncoding);
			else
				vbValue = this.abValue;

			int nLen = (vbValue == null ? 0 : vbValue.Length);

			int nTLen = _ComputeTagLength(nEncoding);
			int nLLen = _ComputeLenLength(nEncoding, nLen);

			byte[] vb = new byte[nTLen + nLLen + nLen];

			// encode tag
			if (nTLen == 1) {
				vb[0] = (byte)tTag;
			}
			else if (nTLen == 2) {
				vb[0] = (byte)(tTag >> 8 & 0xFF);
				vb[1] = (byte)(tTag & 0xFF);
			}
			else { // 3
				vb[0] = (byte)(tTag >> 16 & 0xFF);
				vb[1] = (byte)(tTag >> 8 & 0xFF);
				vb[2] = (byte)(tTag & 0xFF);
			}

			// encode length
			if (nLLen == 1) {
				// Short form, e.g. length 5 gives one byte 05; this also covers simple lengths up
				// to 254.
				vb[nTLen] = (byte)nLen;
			}
			else if (nLLen == 2) {
				// Only BER and ZkaNotepadF0 reach this branch: lengths 128..255, or any
				// ZkaNotepadF0 tag 0xF0, e.g. 200 gives 81 C8.
				vb[nTLen] = 0x81;
				vb[nTLen+1] = (byte)(nLen & 0xFF);
			}
			else { // 3
				if (nEncoding == CardDataObjectEncoding.Simple)
					vb[nTLen] = 0xFF;  // simple-TLV style
				else
					vb[nTLen] = 0x82;  // BER style
				// Two big-endian length bytes, e.g. 300 gives 82 01 2C in BER or FF 01 2C in
				// simple form.
				vb[nTLen+1] = (byte)(nLen >> 8 & 0xFF);
				vb[nTLen+2] = (byte)(nLen & 0xFF);
			}

			// add value bytes (if any)
			if (vbValue != null) {
				// The header sizes here come from the same helpers as ComputeTotalSize, which
				// keeps the list's preallocated buffer in step with these arrays.
				Buffer.BlockCopy(vbValue, 0, vb, nTLen + nLLen, nLen);
			}

			return vb;
		}

		private enum ParseState {
			Initial = 0,
			TagContinuation = 1,
			LengthStart = 2,
			LengthBytes = 3,
			Content = 4
		}

		/// <summary>
		/// Finds a direct child object with the tag.
		/// </summary>
		public CardDataObject Find(int nTag)
		{
			return Find(nTag, false);
		}

		public CardDataObject Find(int nTag, bool fRecurse)
		{
			if (!this.IsConstructed)
				throw new InvalidOperationException(ResourceStrings.zo(24828));
			// Recursive search goes through the list, which checks each child before descending
			// into it.
			return this.tList.Find(nTag, fRecurse);
		}

		public override string ToString()
		{
			StringBuilder vb = new StringBuilder();

			// Tags of 256 or more are shown as a word, smaller ones as a single byte.
			if (this.tTag >= 256) {
				vb.Append(CardHex.FromWord(this.tTag));
			}
			else {
				vb.Append(CardHex.FromByte((byte)this.tTag));
			}
			vb.Append('-');
			if (this.abValue != null) {
				vb.Append(this.abValue.Length.ToString(ResourceStrings.zo(26418)));
				vb.Append('-');
				vb.Append(CardHex.FromByteArray(this.abValue));
			}
			else {
				vb.Append(ResourceStrings.zo(26431));
			}

			return vb.ToString();
		}

		private int _ComputeTagLength(CardDataObjectEncoding nEncoding)
		{
			int nTagBytes;
			switch (nEncoding)  {
				case CardDataObjectEncoding.Simple:
					// Simple encoding has no multi-byte tags, so only tags 1..FE fit in its one
					// tag byte.
					if (tTag > 0xFE)  // escape from simple encoding
						throw new FormatException();
					nTagBytes = 1;
					break;
				case CardDataObjectEncoding.BER:
					if (tTag >= 0x010000)
						nTagBytes = 3;
					else if (tTag >= 0x0100)
						nTagBytes = 2;
					else
						nTagBytes = 1;
					break;
				case CardDataObjectEncoding.ZkaNotepadF0:
					if (tTag >= 0x010000)
						nTagBytes = 3;
					else if (tTag >= 0x0100)
						nTagBytes = 2;
					else
						nTagBytes = 1;
					break;
				default:
					throw new InvalidProgramException();
			}
			return nTagBytes;
		}

		private int _ComputeLenLength(CardDataObjectEncoding nEncoding, int nLen)
		{
			int nLenBytes;
			switch (nEncoding)  {
				case CardDataObjectEncoding.Simple:
					if (nLen <= 254)
						nLenBytes = 1;
					else
						nLenBytes = 3;
					break;
				case CardDataObjectEncoding.BER:
					if (nLen > 255)
						nLenBytes = 3;
					else if (nLen > 127)
						nLenBytes = 2;
					else
						nLenBytes = 1;
					break;
				case CardDataObjectEncoding.ZkaNotepadF0:
					// Tag 0xF0 always takes the two-byte 81 nn form, even for short values, and
					// cannot hold more than 255 bytes.
					if (tTag == 0xF0) {
						if (nLen > 255)
							throw new FormatException();
						nLenBytes = 2;  // always uses the 0x81 length form
					}
					else if (nLen > 255)
						nLenBytes = 3;
					else if (nLen > 127)
						nLenBytes = 2;
					else
						nLenBytes = 1;
					break;
				default:
					throw new InvalidProgramException();
			}
			return nLenBytes;
		}

		private int _ComputeVLength(CardDataObjectEncoding nEncoding)
		{
			int nVLength;
			if (tList != null) { // constructed object
				nVLength = tList.ComputeTotalSize(nEncoding);
			}
			else if (abValue == null) {
				nVLength = 0;
			}
			else {
				nVLength = abValue.Length;
			}
			return nVLength;
		}
	}


	//
	//  CardDataObjectList
	//

	public class CardDataObjectList : IList
	{
		private ArrayList tItems;

		public CardDataObjectList()
		{
			tItems = new ArrayList();
		}

		public void Parse(byte[] vbData, ref int nOffset, ref int nLength, CardDataObjectEncoding nEncoding)
		{
			if (vbData == null)
				throw new ArgumentNullException();
			if (nOffset < 0 || nLength < 0)
				throw new ArgumentOutOfRangeException();
			if (nOffset + nLength > vbData.Length)
				throw new ArgumentOutOfRangeException();

			// Parses objects in sequence until CardDataObject.Parse returns null at the end of the
			// window or at trailing padding.
			while (true) {
				CardDataObject dob = CardDataObject.Parse(vbData, ref nOffset, ref nLength, nEncoding);
				if (dob == null) break;
				this.tItems.Add(dob);
			}
		}

		public void Parse(byte[] vbData)
		{
			int nOffset = 0;
			int nLen = vbData.Length;
			Parse(vbData, ref nOffset, ref nLen, CardDataObjectEncoding.BER);
		}

		public void ParseSimple(byte[] vbData)
		{
			int nOffset = 0;
			int nLen = vbData.Length;
			Parse(vbData, ref nOffset, ref nLen, CardDataObjectEncoding.Simple);
		}

		public int ComputeTotalSize(CardDataObjectEncoding nEncoding)
		{
			int nTotalLength = 0;
			foreach (CardDataObject dob in this.tItems) {
				nTotalLength += dob.ComputeTotalSize(nEncoding);
			}
			return nTotalLength;
		}

		public byte[] Generate(CardDataObjectEncoding nEncoding)
		{
			// Allocates the exact size first and fills it in list order, which relies on each
			// item's Generate output matching its ComputeTotalSize.
			byte[] vb = new byte[this.ComputeTotalSize(nEncoding)];
			int nIndex = 0;
			foreach (Object aItem in this.tItems) {
				byte[] vbItem = ((CardDataObject)aItem).Generate(nEncoding);
				Buffer.BlockCopy(vbItem, 0, vb, nIndex, vbItem.Length);
				nIndex += vbItem.Length;
			}
			return vb;
		}

		public void Add(CardDataObject aDO)
		{
			if (aDO == null)
				throw new ArgumentNullException();
			tItems.Add(aDO);
		}

		public void Add(int nTag, byte[] vbValue)
		{
			tItems.Add(new CardDataObject(nTag, vbValue));
		}

		/// <summary>
		/// Finds an object of the list with the tag, without searching nested lists.
		/// </summary>
		public CardDataObject Find(int nTag)
		{
			return Find(nTag, false);
		}

		public CardDataObject Find(int nTag, bool fRecurse)
		{
			foreach (CardDataObject dob in this.tItems) {
				if (dob.Tag == nTag)
					return dob;
				// Depth-first in list order: an item is matched before its children, and the first
				// hit at any depth wins.
				if (dob.IsConstructed & fRecurse) {
					CardDataObject dob1 = dob.Find(nTag, true);
					if (dob1 != null)
						return dob1;
				}
			}
			return null;
		}

		// ---------------------------------------------------------------------
		// ---- IList implementation -------------------------------------------
		// ---------------------------------------------------------------------

		public bool IsReadOnly {
			get { return false; }
		}

		public object this[int nIndex] {
			get { return this.tItems[nIndex]; }
			// The untyped members store any object, but Find, ComputeTotalSize and Generate cast
			// every item to CardDataObject, so only such objects should be added.
			set { this.tItems[nIndex] = value; }
		}

		public void RemoveAt(int nIndex)
		{
			this.tItems.RemoveAt(nIndex);
		}

		public void Insert(int nIndex, Object aObject)
		{
			this.tItems.Insert(nIndex, aObject);
		}

		public void Remove(object aObject)
		{
			this.tItems.Remove(aObject);
		}

		public bool Contains(object aObject)
		{
			return this.tItems.Contains(aObject);
		}

		public void Clear()
		{
			this.tItems.Clear();
		}

		public int IndexOf(object aObject)
		{
			return this.tItems.IndexOf(aObject);
		}

		public int Add(object aObject)
		{
			return this.tItems.Add(aObject);
		}

		public bool IsFixedSize {
			get { return false; }
		}

		// ---------------------------------------------------------------------
		// ---- ICollection implementation -------------------------------------
		// ---------------------------------------------------------------------

		public bool IsSynchronized {
			get { return tItems.IsSynchronized; }
		}

		public int Count {
			get { return this.tItems.Count; }
		}

		public void CopyTo(Array aArray, int nIndex)
		{
			tItems.CopyTo(aArray, nIndex);
		}

		public object SyncRoot {
			get { return tItems.SyncRoot; }
		}

		// ---------------------------------------------------------------------
		// ---- IEnumerable implementation -------------------------------------
		// ---------------------------------------------------------------------

		public IEnumerator GetEnumerator()
		{
			return tItems.GetEnumerator();
		}
	}
}
