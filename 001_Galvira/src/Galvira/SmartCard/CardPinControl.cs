using System;
using System.Text;

using Galvira.SmartCard.PcSc;

namespace Galvira.SmartCard
{
  /// <summary>
  /// The PIN format and encoding controls to use in Card Verify or Card Change PIN commands.
  /// </summary>
  /// <remarks>
  /// <para>
  /// This class only builds commands, it does not communicate with a reader itself. A command can
  /// either be built with the PIN already filled in, or as a terminal command that lets a reader
  /// with a secure PIN pad collect the PIN and insert it into the template command.
  /// </para>
  /// </remarks>
  public sealed class CardPinControl
  {
    private CardCommandAPDU template;
    private CardPinEncoding encoding;
    private int offset;
    private int offset2;
    private int maxPinBlockLength;
    private int pinBlockLength;
    private int minLength;
    private int maxLength;
    private int minAllowed;
    private int maxAllowed;
    private bool mustConfirm;

    /// <summary>
    /// Creates an instance of Card PIN Control for VERIFY and CHANGE PIN commands with a given command template APDU. 
    /// </summary>
    /// <param name="aTemplate">The APDU command. The specified nOffset parameter defines where
    /// the pin block should be placed. Card readers are offered the full lenght of the APDU, even
    /// if the pin block is smaller. This maximizes the commands that can be used for the picture
    /// displayed to the user.</param>
    /// <param name="nEncoding">Which pin encoding to use.</param>
    /// <param name="nOffset">The offset where the pin block would be placed within the template APDU.</param>
    /// <remarks>
    /// <para>This instance does not act as a smart card reader driver; it does not use PC/SC.
    /// It is only a command builder.</para>
    /// </remarks>
    public CardPinControl( CardCommandAPDU aTemplate, CardPinEncoding nEncoding, int nOffset )
    {
      if ( aTemplate == null )
        throw new ArgumentNullException();
      if ( aTemplate.IsExtended )
        throw new ArgumentException();
      
      // Note we allow Offset to be equal to the command length, implementing API for building the entire command by appending from here.
      if ( nOffset < 0 || nOffset > aTemplate.Lc )
        throw new ArgumentOutOfRangeException();

      // The space left after the offset becomes the PIN block length, e.g. Lc 13 with offset 5
      // gives 8 bytes; an offset equal to Lc gives 0.
      int nPinBlockLength = ( aTemplate.Lc - nOffset );
      maxPinBlockLength = nPinBlockLength;
      // Format 2 always takes exactly 8 bytes, so the template must leave room for at least that
      // many.
      if ( nEncoding == CardPinEncoding.Format2PinBlock )
      {
        if ( nPinBlockLength < 8 )
          throw new ArgumentException();
        pinBlockLength = 8;
      }
      else
        pinBlockLength = nPinBlockLength;

      template = aTemplate;
      encoding = nEncoding;
      offset = nOffset;
      // -1 marks that no second PIN block is used; the four-argument constructor overwrites it.
      offset2 = -1;
      // Confirmation is on by default, which keeps the terminal commands from demanding an exact
      // digit count.
      mustConfirm = true;

      // Must run after offset and pinBlockLength are set, because the allowed ranges are derived
      // from them.
      CalcPinRanges();
    }

    /// <summary>
    /// Creates an instance of Card PIN to be used for VERIFY and CHANGE PIN (but not UNBLOCK PIN).
    /// </summary>
    /// <param name="aTemplate">The APDU command. The specified nOffset parameter defines where
    /// the PIN block should be placed. Card readers are offered the full lenght of the APDU, even
    /// if the PIN block is smaller. This maximizes the commands that can be used for the picture
    /// displayed to the user.</param>
    /// <param name="nEncoding">Which pin encoding to use.</param>
    /// <param name="nOffset">The offset where the pin block would be placed within the template APDU.</param>
    /// <param name="nOffset2">The offset where the second pin block would be palced within 
    /// the template APDU.
    /// </param>
    /// <remarks>
    /// <para>The instance is still is not a smart card reader driver, 
    /// it does not use PC/SC. It is only a command builder.</para>
    /// </remarks>
    public CardPinControl( CardCommandAPDU aTemplate, CardPinEncoding nEncoding, int nOffset, int nOffset2 )
      : this( aTemplate, nEncoding, nOffset )
    {
      // Note we allow Offset to be equal to the command length, implementing API for building the entire command by appending from here.
      if ( nOffset2 < 0 || nOffset2 > aTemplate.Lc )
        throw new ArgumentOutOfRangeException();

      // If the first PIN block is appended, the second one must be appended as well.
      if ( nOffset == aTemplate.Lc && nOffset2 != aTemplate.Lc )
        throw new ArgumentException();

      // Each PIN block reaches up to the following block or to the end of the APDU data.
      int nPinBlock1Length = ( nOffset < nOffset2 ) ? nOffset2 - nOffset : aTemplate.Lc - nOffset;
      // With offsets 2 and 10 and Lc 18, block 1 spans 8 bytes (2 to 10) and block 2 spans 8 bytes
      // (10 to 18).
      int nPinBlock2Length = ( nOffset2 < nOffset ) ? nOffset - nOffset2 : aTemplate.Lc - nOffset2;

      // We cannot put more data into the APDU than it currently contains, so limit to smallest of the two block lengths.
      maxPinBlockLength = Math.Min( nPinBlock1Length, nPinBlock2Length );

      // The base constructor already checked Format 2 against the single-block length; this checks
      // it again against the smaller of the two blocks.
      if ( nEncoding == CardPinEncoding.Format2PinBlock )
      {
        if ( maxPinBlockLength < 8 )
          throw new ArgumentException();
        pinBlockLength = 8;
      }
      else
        pinBlockLength = maxPinBlockLength;

      offset2 = nOffset2;

      // Recalculates the ranges because pinBlockLength may have shrunk since the base constructor
      // ran.
      CalcPinRanges();
    }

    /// <summary>
    /// The template command for use in VERIFY command or SECURE PIN VERIFY command.
    /// </summary>
    public CardCommandAPDU Template
    {
      get { return template; }
    }

    /// <summary>
    /// The pin block encoding used.
    /// </summary>
    public CardPinEncoding Encoding
    {
      get { return encoding; }
    }

    /// <summary>
    /// The offset at which the pin block would be placed in the template command.
    /// </summary>
    public int Offset
    {
      get { return offset; }
    }

    /// <summary>
    /// The offset at which the second pin block would be placed in the template command, or -1
    /// if not used.
    /// </summary>
    public int Offset2
    {
      get { return offset2; }
    }

    /// <summary>
    /// Length of pin block within the APDU to be filled-in, normally larger or equal to MaxLen.
    /// </summary>
    public int PinBlockLength
    {
      get { return pinBlockLength; }
      set 
      {
        // A Format 2 block is fixed at 8 bytes and cannot be resized.
        if ( encoding == CardPinEncoding.Format2PinBlock && value != 8 )
          throw new ArgumentOutOfRangeException();
        if ( value < 0 || value > maxPinBlockLength )
          throw new ArgumentOutOfRangeException();
        pinBlockLength = value;
        // Changing the block length resets MinLength and MaxLength to the new full allowed range,
        // discarding earlier settings.
        CalcPinRanges();
      }
    }

    /// <summary>
    /// PIN min length, in number of characters, that need to be entered in the pin pad.
    /// </summary>
    public int MinLength
    {
      get { return minLength; }
      set
      {
        // The range check uses the limits from CalcPinRanges, so set PinBlockLength first.
        if ( value < minAllowed || value > maxAllowed )
          throw new ArgumentOutOfRangeException();
        minLength = value;
        // Raising the minimum above the maximum pulls the maximum up, so MinLength never exceeds
        // MaxLength.
        if ( minLength > maxLength )
          maxLength = minLength;
      }
    }

    /// <summary>
    /// Maximum PIN length, in number of characters supported.
    /// </summary>
    public int MaxLength
    {
      get { return maxLength; }
      set
      {
        // Zero is refused, so a PIN can never be limited to being empty.
        if ( value < minAllowed || value == 0 || value > maxAllowed )
          throw new ArgumentOutOfRangeException();
        maxLength = value;
        // Lowering the maximum below the minimum pulls the minimum down to match.
        if ( maxLength < minLength )
          minLength = maxLength;
      }
    }

    /// <summary>
    /// Whether to force the PIN entry dlg to display a second time to confirm PIN entered correctly. 
    /// </summary>
    public bool MustConfirm
    {
      get { return mustConfirm; }
      set { mustConfirm = value; }
    }

    /// <summary>
    /// Whether the pin to be entered is alphanumeric.
    /// </summary>
    public bool IsAlphanumeric
    {
      get { return ( encoding == CardPinEncoding.Ascii ) ||  ( encoding == CardPinEncoding.Unicode ); }
    }

    /// <summary>
    /// Validates the characters of a pin for FORMAT_PIN_NPAD format.
    /// </summary>
    /// <param name="sPin">The PIN to be tested.</param>
    /// <returns>If the given PIN can be represented by using the current smart card
    /// pin encoding, and with the present minimum and maximum size.</returns>
    public bool IsAcceptablePin( string sPin )
    {
      if ( sPin == null )
        throw new ArgumentNullException();

      // Verify length
      if ( sPin.Length < minLength )
        return false;
      // Length is counted in characters, not encoded bytes.
      if ( sPin.Length > maxLength )
        return false;
      // Verify all digits belong to the card accepted code tables.
      foreach ( char c in sPin )
      {
        if ( !IsValidChar( encoding, c ) )
          return false;
      }

      return true;
    }

    /// <summary>
    /// Encodes a PIN for FORMAT_PIN_NPAD format.
    /// </summary>
    /// <param name="sPin">PIN string to be encoded.</param>
    /// <returns>The PIN encoded in byte[] as per card protocol and offset specified.</returns>
    public byte[] EncodePin( string sPin )
    {
      // Returns null instead of throwing when the PIN fails the length or character rules.
      if ( !IsAcceptablePin( sPin ) )
        return null;

      return EncodePin( encoding, sPin );
    }

    /// <summary>
    /// Encodes a PIN for FORMAT_PIN_NPAD format.
    /// </summary>
    /// <param name="nPinEncoding">The PIN encoding to use.</param>
    /// <param name="sPin">PIN string to be encoded.</param>
    /// <returns>The PIN encoded in a byte array as per card encoding, or null if the encoding
    /// is not supported.</returns>
    static public byte[] EncodePin( CardPinEncoding nPinEncoding, string sPin )
    {
      if ( sPin == null )
        throw new ArgumentNullException();

      byte[] abPin;

      switch ( nPinEncoding )
      {
        case CardPinEncoding.Binary:
          // Translate fragment to array of Hex digits.
          abPin = new byte[sPin.Length];
          for ( int i = 0; i < sPin.Length; ++i )
            abPin[i] = (byte) ( sPin[i] - '0' );
          break;

        case CardPinEncoding.Ascii:
          // Windows code page 1252 (Western European).
          abPin = System.Text.Encoding.GetEncoding( 1252 ).GetBytes( sPin );
          break;

        case CardPinEncoding.BCD:
          // Encode two decimal characters per byte.
          abPin = new byte[(sPin.Length + 1)/2];
          EncodingPinBCD( sPin, abPin, 0 );
          break;

        case CardPinEncoding.Format2PinBlock:
          // Control byte with the PIN length, followed by the BCD coded PIN.
          // The whole PIN block is filled-up with 0xff until 64 bits.
          abPin = new byte[8];
          // The high nibble 2 marks the format and the low nibble holds the length, e.g. a 6-digit
          // PIN gives 0x26.
          abPin[0] = (byte) ( 0x20 + sPin.Length );
          for ( int i = 1; i < 8; i++ )
            abPin[i] = 0xff;
          // Digits overwrite the 0xff filler from byte 1 on; an odd last digit is padded with F.
          EncodingPinBCD( sPin, abPin, 1 );
          break;

        case CardPinEncoding.Unicode:
          abPin = System.Text.Encoding.Unicode.GetBytes( sPin );
          break;

        default:
          // Encodings not handled here, such as EMVCo, give null.
          abPin = null;
          break;
      }

      return abPin;
    }

    /// <summary>
    /// Generates a command APDU by using the template APDU, replacing the PIN at the found offset.
    /// </summary>
    /// <param name="sPin">The PIN string to be placed in the template APDU.</param>
    /// <returns>The Command APDU to be sent to the smart card.</returns>
    public CardCommandAPDU BuildCardCommandAPDU( string sPin )
    {
      if ( !IsAcceptablePin( sPin ) )
        return null;

      // Clone the template APDU.
      CardCommandAPDU aCommand = (CardCommandAPDU) template.Clone();
      // Cannot be null here because the PIN was already checked; the encoding is used without a
      // further check.
      byte[] abData = EncodePin( sPin );

      // Use direct Append feature to build ENROLL command for offset = APDU length, or
      // use direct access to bytes of APDU for a defined offset.
      if ( offset == aCommand.Lc )
        aCommand.AppendData( abData );
      else
        Buffer.BlockCopy( abData, 0, aCommand.GetData(), this.offset, abData.Length );

      return aCommand;
    }

    /// <summary>
    /// Generates a PC/SC terminal command APDU by using the template APDU, replacing the parameters at the found offset.
    /// </summary>
    /// <param name="nSlot">The zero-based smart card reader slot number to use when sending the APDU.</param>
    /// <param name="sLabel">An optional text message ASCII string of length 0 to 16 to be shown to the user.</param>
    /// <param name="nTimeout">Timeout, in seconds, that the reader will wait for the user to enter a PIN, or zero for no timeout (unlimited).</param>
    /// <returns>The Command APDU to be sent to the smart card terminal.</returns>
    public CardCommandAPDU BuildTerminalCommandAPDU( int nSlot, string sLabel, int nTimeout )
    {
      if ( nSlot < 0 || nSlot > 13 )
        throw new ArgumentOutOfRangeException();
      if ( sLabel != null && sLabel.Length > 16 )
        throw new ArgumentOutOfRangeException();
      if ( nTimeout < 0 )
        throw new ArgumentOutOfRangeException();

      int nbDataSizeCode;
      switch ( encoding )
      {
        case CardPinEncoding.BCD:
        case CardPinEncoding.Ascii:
        case CardPinEncoding.Format2PinBlock:
          // The encoding value serves as the data size code of the terminal.
          nbDataSizeCode = (int) encoding;
          break;

        default:
          throw new NotSupportedException( "Encoding not supported, use BCD, Ascii or Format2PinBlock." );
      }

      CardDataObjectList aDOL = new CardDataObjectList();

      if ( sLabel != null )
        aDOL.Add( 0x50, System.Text.Encoding.ASCII.GetBytes( sLabel ) );	    // TERMINAL_LABEL
      if ( nTimeout > 0 )
      {
        byte[] abTimerOut = new byte[1];
        // Timeouts over 255 seconds are limited to 255 because the field is a single byte.
        abTimerOut[0] = nTimeout > 255 ? (byte) 0xff : (byte) nTimeout; // Range limits for PC/SC spec timeout.
        aDOL.Add( 0x80, abTimerOut );                             // TERMINAL_TIMEOUT
      }

      byte[] abTemplateCommand = template.GenerateBytes();

      // The terminal command wraps the smart card's command and describes the encoding of the PIN entered.
      byte[] abPpdu = new byte[2 + abTemplateCommand.Length];

      int nMinDigitsRequired = 0;
      // An exact digit count is only sent when min equals max, the count fits in a nibble, and no
      // confirmation is asked for.
      if ( minLength == maxLength && maxLength < 0x10 && !mustConfirm )
        nMinDigitsRequired = maxLength;

      // 0=No constraint on exact length of digits entered.
      abPpdu[0] = (byte) ( ( nMinDigitsRequired << 4 ) + nbDataSizeCode ); 
      // The 6 counts the 2 bytes written above plus the 4 header bytes of the wrapped command,
      // e.g. card offset 5 becomes 11.
      abPpdu[1] = (byte) ( offset + 6 );  // convert smart card command offset to terminal command offset
      System.Buffer.BlockCopy( abTemplateCommand, 0, abPpdu, 2, abTemplateCommand.Length );

      aDOL.Add( 0x52, abPpdu );

      // The BER data must fit a short APDU, so long labels together with a long template can be
      // refused here.
      if ( aDOL.ComputeTotalSize( CardDataObjectEncoding.BER ) > 255 )
        throw new ArgumentOutOfRangeException();  // 1-byte length of BER encoding

      // VERIFY command for smart card terminal
      CardCommandAPDU aCommand = new CardCommandAPDU( 
        0x20, 0x18, (byte)( nSlot + 1 ), 0, aDOL.Generate( CardDataObjectEncoding.BER ) );

      return aCommand;
    }

    /// <summary>
    /// Generates a command APDU by using the template APDU, replacing two PINs at the found offsets.
    /// </summary>
    /// <param name="sPin1">The first PIN value.</param>
    /// <param name="sPin2">The second PIN value.</param>
    /// <returns>The smart card's CHANGE PIN command APDU.</returns>
    public CardCommandAPDU BuildModifyCardCommandAPDU( string sPin1, string sPin2 )
    {
      if ( !IsAcceptablePin( sPin1 ) )
        return null;
      if ( !IsAcceptablePin( sPin2 ) )
        return null;

      // Clone template command
      CardCommandAPDU aCommand = (CardCommandAPDU) template.Clone();
      byte[] abData1 = EncodePin( sPin1 );
      byte[] abData2 = EncodePin( sPin2 );

      // Use direct Append feature for ENROLL command or direct access
      // to APDU bytes for a defined offset.
      if ( offset == aCommand.Lc )
      {
        aCommand.AppendData( abData1 );
        aCommand.AppendData( abData2 );
      }
      else
      {
        Buffer.BlockCopy( abData1, 0, aCommand.GetData(), offset, abData1.Length );
        Buffer.BlockCopy( abData2, 0, aCommand.GetData(), offset2, abData2.Length );
      }

      return aCommand;
    }

    /// <summary>
    /// Generates a PC/SC terminal command APDU by using the template APDU, replacing the parameters at the found offsets.
    /// </summary>
    /// <param name="nSlot">The zero-based smart card reader slot number to use when sending the APDU.</param>
    /// <param name="vsLabels">Label to display for each string, exactly six messages, each message no more than 16 characters.</param>
    /// <param name="nTimeout">Timeout, in seconds, that the reader will wait for the user to enter a PIN, or zero for no timeout (unlimited).</param>
    /// <returns>The Command APDU to be sent to the smart card terminal.</returns>
    public CardCommandAPDU BuildTerminalModifyCommandAPDU( int nSlot, string[] vsLabels, int nTimeout )
    {
      if ( nSlot < 0 || nSlot > 13 )
        throw new ArgumentOutOfRangeException();
      if ( vsLabels != null && ( vsLabels.Length != 6 ) )
        throw new ArgumentOutOfRangeException();
      if ( nTimeout < 0 )
        throw new ArgumentOutOfRangeException();

      int nbDataSizeCode;
      switch ( encoding )
      {
        case CardPinEncoding.BCD:
        case CardPinEncoding.Ascii:
        case CardPinEncoding.Format2PinBlock:
          // The encoding value serves as the data size code of the terminal.
          nbDataSizeCode = (int) encoding;
          break;

        default:
          throw new NotSupportedException( "Encoding not supported, use BCD or Ascii." );
      }

      CardDataObjectList aDOL = new CardDataObjectList();

      if ( vsLabels != null )
      {
        foreach ( string s in vsLabels )
        {
          // A null entry in the array throws NullReferenceException at this check.
          if ( s.Length > 16 )
            throw new ArgumentOutOfRangeException();
          aDOL.Add( 0x50, System.Text.Encoding.ASCII.GetBytes( s ) );			// TERMINAL_LABEL
        }
      }
      if ( nTimeout > 0 )
      {
        byte[] abTimerOut = new byte[1];
        abTimerOut[0] = nTimeout > 255 ? (byte) 0xff : (byte) nTimeout; // Range limits for PC/SC spec timeout.
        aDOL.Add( 0x80, abTimerOut );                               // TERMINAL_TIMEOUT
      }

      byte[] abTemplateCommand = template.GenerateBytes();

      byte[] abPpdu = new byte[3 + abTemplateCommand.Length];

      int nMinDigitsRequired = 0;
      if ( minLength == maxLength && maxLength < 0x10 && !mustConfirm )
        nMinDigitsRequired = maxLength;

      abPpdu[0] = (byte) ( ( nMinDigitsRequired << 4 ) + nbDataSizeCode );
      abPpdu[1] = (byte) ( offset + 6 );      // convert smart card command offset to terminal command offset.
      // A zero second offset tells the terminal that both PINs share the same position.
      abPpdu[2] = ( offset2 == offset ) ? (byte) 0 : (byte) ( offset2 + 6 );
      System.Buffer.BlockCopy( abTemplateCommand, 0, abPpdu, 3, abTemplateCommand.Length );
      aDOL.Add( 0x52, abPpdu );

      if ( aDOL.ComputeTotalSize( CardDataObjectEncoding.BER ) > 255 )
        throw new ArgumentOutOfRangeException();  // 1-byte length of BER encoding

      // MODIFY PIN command for smart card terminal
      return new CardCommandAPDU( 0x20, 0x19, ( byte )( nSlot + 1 ), 0, aDOL.Generate( CardDataObjectEncoding.BER ) );
    }

    /// <summary>
    /// Creates a PIN block description of this CardPinControl for use with the PC/SC reader driver.
    /// </summary>
    /// <returns>A populated SCardPinBlock structure suitable for interpretation by the reader driver.</returns>
    internal SCardPinBlock CreatePinBlock()
    {
      SCardPinBlock aPinBlock = new SCardPinBlock();
      // The driver takes bit offsets, so a byte offset of 5 becomes 40.
      aPinBlock.PINBitOffset = offset * 8;
      aPinBlock.PINBlockLength = pinBlockLength;

      switch ( encoding )
      {
        case CardPinEncoding.BCD:
          aPinBlock.Attributes = SCardPinAttributes.BCD;
          break;

        case CardPinEncoding.Ascii:
          aPinBlock.Attributes = SCardPinAttributes.Ascii;
          break;

        case CardPinEncoding.Format2PinBlock:
          aPinBlock.Attributes = SCardPinAttributes.BCD;
          // The PIN length is held in the low nibble of the control byte, the PIN follows it.
          aPinBlock.NbCharBitOffset = aPinBlock.PINBitOffset + 4;
          aPinBlock.NbCharBitLength = 4;
          aPinBlock.PINBitOffset += 8;
          break;

        case CardPinEncoding.Unicode:
          aPinBlock.Attributes = SCardPinAttributes.Numeric;
          break;

        default:
          throw new NotSupportedException( "Encoding not supported, use BCD, Ascii or Format2PinBlock." );
      }

      // A minimum length of zero is passed on as one.
      aPinBlock.NbCharMin = ( minLength == 0 ) ? 1 : minLength;

      aPinBlock.NbCharMax = maxLength;

      return aPinBlock;
    }

    private void CalcPinRanges()
    {
      // When appending, the PIN block may fill the APDU up to its maximum length.
      int nBlockLength = pinBlockLength;
      // When appending, the block may grow up to 255 bytes total, e.g. offset 5 allows 250 bytes.
      if ( offset == template.Lc )
        nBlockLength = 0xff - offset;

      // For finding the maximum PIN length supported for a given card command.
      switch ( encoding )
      {
        case CardPinEncoding.Ascii:
        case CardPinEncoding.Binary:
          minAllowed = 0;
          maxAllowed = nBlockLength;
          break;

        case CardPinEncoding.BCD:
          minAllowed = 0;
          maxAllowed = nBlockLength * 2;
          break;

        case CardPinEncoding.Format2PinBlock:
          minAllowed = 4;
          // Format 2 holds at most 12 digits: 7 bytes after the control byte, two digits each, is
          // 14 nibbles, and the range is limited to 12.
          maxAllowed = 12;
          break;

        case CardPinEncoding.Unicode:
          minAllowed = 0;
          maxAllowed = nBlockLength / 2;
          break;

        default:
          throw new ArgumentException();
      }

      // Reset the lengths to the full allowed range.
      minLength = minAllowed;
      maxLength = maxAllowed;
    }

    private static bool IsValidChar( CardPinEncoding encoding, char c )
    {
      bool fValid = false;

      switch ( encoding )
      {
        case CardPinEncoding.BCD:
        case CardPinEncoding.Format2PinBlock:
          // A to F pass too, since they are valid nibble values for the hex conversion.
          fValid = ( c >= '0' && c <= '9' ) || ( c >= 'A' && c <= 'F' );
          break;

        case CardPinEncoding.Ascii:
          fValid =
            ( c >= 0x20 && c < 0x7F ) ||
            ( c >= 0xA0 && c < 0x100 );             // ISO Latin Alphabet No. 1
          break;

        case CardPinEncoding.EMVCo:
        case CardPinEncoding.Binary:
          fValid = ( c >= '0' && c <= '9' );
          break;

        case CardPinEncoding.Unicode:
          fValid = true;
          break;

        default:
          throw new ArgumentException();
      }

      return fValid;
    }

    /// <summary>
    /// Encodes a PIN in BCD, two characters per byte.
    /// </summary>
    /// <param name="sPin">PIN string to be encoded.</param>
    /// <param name="abBuffer">Byte array which will recieve encoded data.</param>
    /// <param name="nOffset">Offset into byte array.</param>
    private static void EncodingPinBCD( string sPin, byte[] abBuffer, int nOffset )
    {
      // Odd-length PINs get a trailing 'F' filler so the hex conversion sees whole bytes, e.g.
      // "123" becomes 0x12 0x3F.
      if ( ( sPin.Length & 1 ) == 1 )
        sPin += "F";
      CardHex.ToByteArray( sPin, abBuffer, nOffset );
    }

  } // CardPinControl
} // namespace
