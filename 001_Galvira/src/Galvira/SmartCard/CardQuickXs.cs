using System;

using Galvira.SmartCard.PcSc;

namespace Galvira.SmartCard
{
  /// <summary>
  /// Provides access to a Quick stored value card through PC/SC.
  /// </summary>
  public class CardQuickXs : CardPcScTerminalBase
  {
    private byte cla;

    /// <summary>
    /// Constructor for the CardQuickXs class.
    /// </summary>
    /// <param name="aResourceManager">The PC/SC resource manager which will act as an execution
    /// context for the connection.</param>
    public CardQuickXs( SCardResourceManager aResourceManager ) 
      : base( aResourceManager )
    {
    }

    /// <summary>
    /// Property providing the default CLA byte to be used with each command issued to the card.
    /// </summary>
    public byte CLA
    {
      get { return cla; }
      set { cla = value; }
    }

    /// <summary>
    /// Sends a SELECT DF BY NAME command.
    /// </summary>
    /// <param name="vbApplicationID">The data to be sent as the application identifier.</param>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU SelectApplication( byte[] vbApplicationID )
    {
      if ( vbApplicationID == null )
        throw new ArgumentNullException();

      // 256 is the most that fits the data field of a short APDU.
      if ( vbApplicationID.Length < 1 || vbApplicationID.Length > 256 )
        throw new ArgumentException();

      // P2 0x0C asks the card not to return file control information.
      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_SELECT, 0x04, 0x0C, vbApplicationID );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends a SELECT FILE command that selects the root directory or master file.
    /// </summary>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU SelectRoot()
    {
      byte[] abMF = { 0x3F, 0x00 };
      // 3F00 is the file ID of the master file.
      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_SELECT, 0x00, 0x0C, abMF );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends a SELECT FILE command that selects an elementary file.
    /// </summary>
    /// <param name="nFileID">The file ID of the EF, ranging from 0x0000 to 0xFFFF.</param>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU SelectFile( int nFileID )
    {
      if ( nFileID < 0 || nFileID > 0xFFFF )
        throw new ArgumentOutOfRangeException();
      byte[] abFileID = new byte[2];
      // The file ID is sent big-endian, high byte first, e.g. 0x1234 becomes 0x12 0x34.
      abFileID[0] = (byte) ( ( nFileID >> 8 ) & 0xFF );
      abFileID[1] = (byte) ( nFileID & 0xFF );

      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_SELECT, 0x02, 0x0C, abFileID );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends a READ BINARY command using the current file and with the specified offset.
    /// </summary>
    /// <param name="nOffset">The binary data position to begin reading from.</param>
    /// <param name="nLength">The length of the expected return data.</param>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU ReadBinary( int nOffset, byte nLength )
    {
      // Offsets up to 32767 keep bit 7 of P1 clear; P1 with that bit set selects the short file
      // identifier form instead.
      if ( nOffset < 0 || nOffset > 32767 )
        throw new ArgumentOutOfRangeException();

      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_READ_BINARY, 
        ( byte ) ( ( nOffset >> 8 ) & 0xFF ), ( byte )( nOffset & 0xFF ), nLength );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends a READ BINARY command using the file selected by the specified Short File Identifier.
    /// </summary>
    /// <param name="nSFI">The Short File Identifier, ranging from 00h to 1Fh.</param>
    /// <param name="nOffset">The binary data position to begin reading from.</param>
    /// <param name="nLength">The length of the expected return data.</param>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU ReadBinary( byte nSFI, byte nOffset, byte nLength )
    {
      if ( nSFI > 0x1F )
        throw new ArgumentOutOfRangeException();

      // Setting bit 7 of P1 tells the card that the low bits carry a short file identifier,
      // leaving only an 8-bit offset in P2.
      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_READ_BINARY, ( byte )( 0x80 | nSFI ), ( byte )nOffset, nLength );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends an UPDATE BINARY command using the current file and with the specified offset.
    /// </summary>
    /// <param name="nOffset">The binary data position to begin writing to.</param>
    /// <param name="vbData">The binary data to be written.</param>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU UpdateBinary( int nOffset, byte[] vbData )
    {
      if ( nOffset < 0 || nOffset > 32767 )
        throw new ArgumentOutOfRangeException();
      if ( vbData == null )
        throw new ArgumentNullException();
      if ( vbData.Length == 0 || vbData.Length > 256 )
        throw new ArgumentException();

      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_UPDATE_BINARY, 
        ( byte )( ( nOffset >> 8 ) & 0xFF ), ( byte )( nOffset & 0xFF ), vbData );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends a WRITE BINARY command using the current file and with the specified offset.
    /// </summary>
    /// <param name="nOffset">The binary data position to begin writing to.</param>
    /// <param name="vbData">The binary data to be written.</param>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU WriteBinary( int nOffset, byte[] vbData )
    {
      if ( nOffset < 0 || nOffset > 32767 )
        throw new ArgumentOutOfRangeException();
      if ( vbData == null )
        throw new ArgumentNullException();
      if ( vbData.Length == 0 || vbData.Length > 256 )
        throw new ArgumentException();

      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_WRITE_BINARY, 
        ( byte )( ( nOffset >> 8 ) & 0xFF ), ( byte )( nOffset & 0xFF ), vbData );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends a READ RECORD command using the current file and with the specified record number.
    /// </summary>
    /// <param name="nRecNo">The index of the record to be read, ranging from 01h to FEh defined
    /// in card data dictionnary.</param>
    /// <param name="nLength">The length of the expected return data.</param>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU ReadRecord( byte nRecNo, byte nLength )
    {
      // P2 0x04 reads the record by the number given in P1 from the current file.
      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_READ_RECORD, nRecNo, 0x04, nLength );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends an UPDATE RECORD command using the current file and with the specified record number.
    /// </summary>
    /// <param name="nRecNo">The record number of the record to be written, ranging from 01h to FEh.</param>
    /// <param name="vbData">The data to be written to the record.</param>
    /// <returns>The corresponding card response APDU.</returns>
    public CardResponseAPDU UpdateRecord( byte nRecNo, byte[] vbData )
    {
      if ( vbData == null )
        throw new ArgumentNullException();
      if ( vbData.Length == 0 || vbData.Length > 256 )
        throw new ArgumentException();

      CardCommandAPDU aCommandAPDU = new CardCommandAPDU( cla, CardISO7816.INS_UPDATE_RECORD, nRecNo, 0x04, vbData );

      return SendCommandEx( aCommandAPDU );
    }

    /// <summary>
    /// Sends the provided APDU to the smart card, optionally retrieving any available response
    /// bytes automatically (see general remarks).
    /// </summary>
    /// <param name="aCommandAPDU">The command APDU to be sent to the smart card.</param>
    /// <returns>The corresponding card response APDU.</returns>
    /// <remarks>
    /// On a 61xx or 9Fxx response without response bytes, a GET RESPONSE command is sent once
    /// to retrieve the available bytes. On a 6Cxx or 67xx response with a non-zero length, the
    /// command is sent once more with the length indicated by the card.
    /// </remarks>
    public CardResponseAPDU SendCommandEx( CardCommandAPDU aCommandAPDU )
    {
      CardResponseAPDU aResponse = SendCommand( aCommandAPDU );

      // A 61xx or 9Fxx status says SW2 bytes are waiting; they are fetched only once, so a further
      // 61xx is returned as is.
      if ( ( aResponse.SW1 == 0x61 || aResponse.SW1 == 0x9F ) && ( aResponse.DataLength == 0 ) )
      {
        CardCommandAPDU aGetResponseCommand = new CardCommandAPDU( cla, CardISO7816.INS_GET_RESPONSE, 0, 0, aResponse.SW2 );
        aResponse = SendCommand( aGetResponseCommand );
      }
      else if ( ( aResponse.SW1 == 0x6C || aResponse.SW1 == 0x67 ) && ( aResponse.SW2 != 0 ) )
      {
        // The card's SW2 gives the correct length; the caller's command object is changed and
        // keeps the new Le afterward.
        aCommandAPDU.Le = aResponse.SW2;
        aResponse = SendCommand( aCommandAPDU );
      }
      return aResponse;
    }
  } // class CardQuickXs
} // namespace
