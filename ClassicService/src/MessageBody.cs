using System;
using System.Net.Sockets;
using System.IO;

namespace ClassicService
{
/// <summary>
/// Handles sending and receiving of plain and crypto messagebodies of data that follow a message.
/// 
/// We need a few different buffer sizes for both memory and disk.
/// Larger buffer sizes result in better speed at the cost of memory footprint.
/// Smaller buffer sizes result in less memory footprint at the cost of speed.
/// NOTE: Need to keep in mind the block sizes required by crypto...
/// </summary>
public class MessageBody
{
	private const int NORMAL_BUFFER_SIZE = 256;
	private const int SECURE_BUFFER_SIZE = 256;
	private const int MEMORY_STREAM_SIZE = 1024;

	private const int BIG_CRYPTO_BUFFER_SIZE = 256;
	private const int BIG_SOCKET_BUFFER_SIZE = 8192;
	private const int BIG_DISK_BUFFER_SIZE = 32768;

	/// <summary>
	/// Regular constructor.
	/// </summary>
	public MessageBody ()
	{
		// intentionally blank...
	}

	#region -static- Send methods...
	/// <summary>
	/// Send a string as a messageBody to a SourceSafe INet server.
	/// 
	/// Accepts a NetStream to write to (typically retured by
	/// a TcpClient object).  
	/// Will be encrypted if a Crypto* and session number are given.
	/// 
	/// This method simply keeps track of acutal number of bytes read.
	/// 
	/// People should keep track of the message headers themselves.
	/// </summary>
	/// <param name="socket">The socket to send data on.</param>
	/// <param name="crypto">The crypto object to encrypt with.</param>
	/// <param name="strBody">The string to be sent.</param>
	public static bool Send ( Socket socket, Crypto crypto, string strBody )
	{
		return Send ( socket, crypto, ServerUtil.StringToBlocks ( strBody ) );
	}

	/// <summary>
	/// Send a string as a messageBody to a SourceSafe INet server.
	/// 
	/// Accepts a NetStream to write to (typically retured by
	/// a TcpClient object).  
	/// Will be encrypted if a Crypto* and session number are given.
	/// 
	/// This method simply keeps track of acutal number of bytes read.
	/// 
	/// People should keep track of the message headers themselves.
	/// </summary>
	/// <param name="socket">The socket to send data on.</param>
	/// <param name="crypto">The crypto object to encrypt with.</param>
	/// <param name="bytesBodyPlain">The bytes to be sent.</param>
	public static bool Send ( Socket socket, Crypto crypto, byte[] bytesBodyPlain )
	{
		// check for obviously-useless case
		if ( bytesBodyPlain.Length < 1 )
		{
			return false;
		}

		int bytesSent = 0;
		int numBodyBytes = 0;

		if ( crypto != null )
		{
			// This call to crypto allocates/returns the hashed output
			// Note currently some parts of the code are hashing manually
			// with the crypto/iv's and some use the crypto to do the hashing
			// but create an initalization vector.  Part of the fix for VSS-364

			MemoryStream msMessageBody = new MemoryStream ( MEMORY_STREAM_SIZE );

			byte[] bytesIV = new byte[8];
			SharedUtils.GetRandomNumber ( bytesIV, 8 );
			msMessageBody.Write ( bytesIV, 0, 8 );

            string strBodySizeHack16 = bytesBodyPlain.Length.ToString();
            int iPad = strBodySizeHack16.Length;
            for ( int i = iPad; i < 16; ++i )
            {
                strBodySizeHack16 += " ";
            }

			byte[] bytesEncryptedBodySize16 = crypto.Encrypt ( bytesIV, strBodySizeHack16 );
			msMessageBody.Write ( bytesEncryptedBodySize16, 0, bytesEncryptedBodySize16.Length );
			byte[] outputBuffer = new byte[Math.Max ( 8, ( bytesBodyPlain.Length + 7 ) / 8 * 8 )];
			crypto.Encrypt ( bytesIV, bytesBodyPlain, outputBuffer );
			msMessageBody.Write ( outputBuffer, 0, outputBuffer.Length );
			msMessageBody.Close();
			byte[] bytesToSend = msMessageBody.ToArray();
			msMessageBody = null;

			numBodyBytes = bytesToSend.Length;
			bytesSent = ServerUtil.SendDataOnSocket ( socket, bytesToSend, 0, 
				numBodyBytes, "MessageBody.Send() didn't send all of its encrypted bytes." );
			SOSLogger.InfoFormat ( "MessageBody.Send() sent {0} of {1} encrypted bytes.",
				bytesSent, numBodyBytes );
		}
		else
		{
			// Write it all at once since it only buffers at most the BODY size
			numBodyBytes = bytesBodyPlain.Length;
			bytesSent = ServerUtil.SendDataOnSocket ( socket, bytesBodyPlain, 0, 
				numBodyBytes, "MessageBody.Send() didn't send all of its bytes." );
			SOSLogger.InfoFormat ( "MessageBody.Send() sent {0} of {1} bytes.",
				bytesSent, numBodyBytes );
		}
		return true;
	}

	/// <summary>
	/// Send a the data in a file as a messageBody to a SourceSafe INet server.
	/// The set of bytes are treated the same regardless if the date is text or binary.
	/// 
	/// Accepts a NetStream to write to (typically retured by
	/// a TcpClient object).  
	/// Will be encrypted if a Crypto* and session number are given.
	/// 
	/// This method simply keeps track of acutal number of bytes read.
	/// 
	/// People should keep track of the message headers themselves.
	/// </summary>
	/// <param name="socket">The socket to send data on.</param>
	/// <param name="crypto">The encryption method to use.</param>
	/// <param name="file">The FileStream to read the message body from.</param>
	public static bool Send ( Socket socket, Crypto crypto, FileStream file )
	{
		if ( file == null || socket == null )
		{
			return false;
		}

		long FileSize = file.Length;
		if ( FileSize < 1 )
		{
			return false;
		}

		// Send all of the files bytes
		long TotalBytesRead = 0;
		int bytesRead, numBodyBytes, bytesSent;
		int numBytes2Write, notUsed, leftOver;

		BufferedStream buffer = new BufferedStream ( file );
		if ( crypto != null )
		{
			MemoryStream msMessageBody = new MemoryStream ( MEMORY_STREAM_SIZE );

			byte[] bytesIV = new byte[8];
			SharedUtils.GetRandomNumber ( bytesIV, 8 );
			msMessageBody.Write ( bytesIV, 0, bytesIV.Length );

            string strBodySizeHack16 = FileSize.ToString();
            int iPad = strBodySizeHack16.Length;
            for ( int i = iPad; i < 16; ++i )
            {
                strBodySizeHack16 += " ";
            }

			byte[] bytesEncryptedBodySize16 = crypto.Encrypt ( bytesIV, strBodySizeHack16 );
			msMessageBody.Write ( bytesEncryptedBodySize16, 0, bytesEncryptedBodySize16.Length );
			byte[] bytesSrc = new byte[SECURE_BUFFER_SIZE];
			byte[] bytesDst = new byte[SECURE_BUFFER_SIZE];
			while ( TotalBytesRead < FileSize )
			{
				if (( FileSize - TotalBytesRead ) < SECURE_BUFFER_SIZE)
				{
					numBytes2Write = (int) ( FileSize - TotalBytesRead );
				}
				else
				{
					numBytes2Write = SECURE_BUFFER_SIZE;
				}
				bytesRead = file.Read ( bytesSrc, 0, numBytes2Write );
				crypto.Encrypt ( bytesIV, bytesSrc, bytesDst );

				// Need to send a block of 8 at a time
				notUsed = 0;
				numBodyBytes = bytesRead;
				if ( numBodyBytes < SECURE_BUFFER_SIZE )
				{
					// This is only an issue for the last block ...
					if ( numBodyBytes < 8 )
					{
						// Padding must be MIN of 8
						notUsed = 8 - numBodyBytes;
						numBodyBytes += notUsed;
					}
					else
					{
						leftOver = numBodyBytes % 8;
						if ( leftOver > 0 )
						{
							notUsed = 8 - ( leftOver );
							numBodyBytes += notUsed;
						}
					}
				}
				msMessageBody.Write ( bytesDst, 0, numBodyBytes );
				TotalBytesRead += bytesRead;
			}

			byte[] bytesToSend = msMessageBody.ToArray();
			numBodyBytes = bytesToSend.Length;
			bytesSent = ServerUtil.SendDataOnSocket ( socket, bytesToSend, 0, 
				numBodyBytes, "MessageBody.Send() did not send the encrypted main body." );
			SOSLogger.InfoFormat ( "MessageBody.Send() sent {0} of {1} bytes.",
				bytesSent, numBodyBytes );
			msMessageBody.Close();
			msMessageBody = null;
		}
		else
		{
			byte[] bytesSrc = new byte[NORMAL_BUFFER_SIZE];

			bytesSent = 0;
			while ( TotalBytesRead < FileSize )
			{
				numBytes2Write = (int) Math.Min ( NORMAL_BUFFER_SIZE, FileSize - TotalBytesRead );
				bytesRead = buffer.Read ( bytesSrc, 0, numBytes2Write );
				bytesSent += ServerUtil.SendDataOnSocket ( socket, bytesSrc, 0, bytesRead, 
					"MessageBody.Send() did not send the main body." );
				TotalBytesRead += bytesRead;
			}
			SOSLogger.InfoFormat ( "MessageBody.Send() sent {0} of {1} bytes.",
				bytesSent, FileSize );
		}
		return true;
	}
	#endregion -static- Send methods...

	#region -static- Receive methods...
	/// <summary>
	/// Receives bytes sent from a SourceSafe client representing
	/// a specific amount of data sent.  If the data is 
	/// encrypted, pass a Crypto and the associated session number.
	/// </summary>
	/// <param name="socket">The socket to read the message body from.</param>
	/// <param name="nSessionID">Session the client belongs to.</param>
	/// <param name="numBytes">The number of bytes expected to be read.</param>
	/// <param name="crypto">The crypto to use to decrypt the message body.</param> 
	/// <returns>The stream of bytes.  Case by the user into the expected type.  Call Flush and/or Close afterward.</returns>
	public static byte[] Receive ( Socket socket, int nSessionID, long numBytes, Crypto crypto )
	{
		byte[] outputBytes = null;
		Receive ( ref outputBytes, socket, nSessionID, numBytes, crypto );
		return outputBytes;
	}

	/// <summary>
	/// Receives bytes sent from a SourceSafe client representing a 
	/// specific amount of data sent.  If the data is 
	/// encrypted, pass a crypto and the associated session number.
	/// 
	/// This method writes the incoming bytes to a file.
	/// 
	/// NOTE: The socket must be in a state where the next
	/// bytes are the file to receive. (DOH!)</summary>
	/// <param name="fileName">The file to write to.  Any existing data is overwritten.</param>
	/// <param name="socket">The socket to read the message body from.</param>
	/// <param name="nSessionID">Session the client belongs to.</param>
	/// <param name="numBytes">The number of bytes expected to be read.</param>
	/// <param name="crypto">The crypto to use to decrypt the message body.</param>
	/// <returns>A stream used to write the message body into a file.</returns>
	public static FileStream Receive ( String fileName, Socket socket, int nSessionID, long numBytes, Crypto crypto )
	{
		if ( fileName == null || socket == null )
		{
			return null;
		}

		FileStream streamWriteFile = null;
		try
		{
			streamWriteFile = new FileStream ( fileName, FileMode.Create, FileAccess.Write );

			byte[] bOutputBytes = null;
			Receive ( ref bOutputBytes, socket, nSessionID, numBytes, crypto );
			streamWriteFile.Write ( bOutputBytes, 0, (int) numBytes );

			streamWriteFile.Flush();
			streamWriteFile.Close();

			if ( File.Exists ( fileName ) == false )
			{
				return null;
			}

			return File.OpenRead ( fileName );
		}
		catch ( Exception ex )
		{
			if ( streamWriteFile != null )
			{
				streamWriteFile.Close();
			}
			SOSLogger.ErrorFormat ( "{0}: Exception in Receive()- {1}", nSessionID, ex.Message );
			return null;
		}
	}

	/// <summary>
	/// Receives bytes sent from a SourceSafe client representing
	/// a specific amount of data sent.  If the data is 
	/// encrypted, pass a Crypto* and the associated session number.
	/// </summary>
	/// <param name="outputBytes">The array of bytes into which the body will be inserted.</param>
	/// <param name="socket">The socket to read the message body from.</param>
	/// <param name="nSessionID">Session the client belongs to.</param>
	/// <param name="numBytes">The number of bytes expected to be read.</param>
	/// <param name="crypto">The crypto to use to decrypt the message body.</param> 
	private static void Receive ( ref byte[] outputBytes, Socket socket, int nSessionID, long numBytes, 
		Crypto crypto )
	{
		int bytesRead, bytesCryptoHeaderSize;

		if ( crypto != null )
		{
			// If protocol ever changes to send the body bytesCryptoHeaderSize to the client,
			// the next 4 lines need to be replaced...
			bytesRead = 0;
			bytesCryptoHeaderSize = 24;
			byte[] bytesCryptoHeader = new byte[bytesCryptoHeaderSize];
			bytesRead = ServerUtil.ReadDataFromSocket ( socket, nSessionID, ref bytesCryptoHeader, 0, 
													bytesCryptoHeaderSize, 
													"MessageBody.Recieve() - Socket error reading the crypto header." );

			SOSLogger.InfoFormat ( "{0}: MessageBody.Receive() read {1} bytes for the crypto header.", 
									nSessionID, bytesRead );

			byte[] IV = new byte[8];
			Array.Copy ( bytesCryptoHeader, IV, 8 );
			byte[] crypt = new byte[16];
			Array.Copy ( bytesCryptoHeader, 8, crypt, 0, 16 );        // size of the body is encrypted...
			byte[] size = new byte[16];
			crypto.Decrypt ( IV, crypt, size );

			// bytesRead is the number of bytes the user is asking to be read...
			// this is the size of the body to follow.  The client always sets the
			// size of the body to numBytes, so checking against it catches a
			// bug more specific than expecting the proper result when padded.
			// IMPORTANT: If we're dealing with crypto everything must be 
			// multiple of 8!  Since the message bodies can be text, and the
			// trailing character may be something "significant", we need to 
			// pad always...
			string strTemp = ServerUtil.BlocksToString ( size );

			// SURGICAL TRIM TO REMOVE SPACES WE PADDED THE NUMBER WITH BEFORE ENCRYPING...
			int iEnd = strTemp.IndexOf ( " " );
			if ( iEnd != -1 )
			{
				strTemp = strTemp.Substring ( 0, iEnd );
			}

			int cryptoNumBytes = 0;
			try 
			{
				cryptoNumBytes = Int32.Parse ( strTemp );
			}
			catch ( Exception ex )
			{
				string strMsg = string.Format ( "Exception converting \"{0}\" to an Int32.  Ex: {1}",
					strTemp == null ? "(NULL)" : strTemp, ex.Message ); 
				SOSLogger.ErrorFormat( "{0}: MessageBody.Receive() Get BodySize {1}", nSessionID, strMsg );
				// INVALID_KEY
				throw new ServerException ( ProtocolMessage.INVALID_KEY, strMsg );
			}
			if ( cryptoNumBytes != numBytes )
			{
				// OPERATION_FAILED
				throw new ServerException ( ProtocolMessage.OPERATION_FAILED, 
					"MessageBody.Receive Bytes received in the crypto header doesn't match the bytes specified." );
			}
			
			/*** TRICKY PART!!  Since crypto can only handle blocks of 8 bytes, we must ensure
			body we receive is a multiple of 8... ***/
			int numBytesToRead = cryptoNumBytes;
			if ( numBytesToRead < 8 )
			{
				numBytesToRead =  8;
			}
			else
			{
				int leftOver = numBytesToRead % 8;
				if ( leftOver > 0 )
				{
					numBytesToRead += 8 - ( leftOver );
				}
			}

			bytesRead = 0;
			int bytesToRead = 0;

			// Create a memory stream for all of the decrypted bytes...
			byte[] bytesEcrypted = new byte[SECURE_BUFFER_SIZE];
			byte[] bytesDecrypted = new byte[SECURE_BUFFER_SIZE];
			MemoryStream memStream = new MemoryStream ( MEMORY_STREAM_SIZE );
			while ( bytesRead < numBytesToRead )
			{
				bytesToRead = Math.Min ( SECURE_BUFFER_SIZE, numBytesToRead - bytesRead );
				int nBytes = ServerUtil.ReadDataFromSocket ( socket, nSessionID, ref bytesEcrypted, 0, bytesToRead, 
															"MessageBody.Receive() - Socket error reading the encrypted message body." );
				crypto.Decrypt ( IV, bytesEcrypted, bytesDecrypted );
				bytesRead += nBytes;
				memStream.Write( bytesDecrypted, 0, nBytes );
			}
			SOSLogger.InfoFormat ( "{0}: MessageBody.Receive() read {1} encrypted bytes.", nSessionID, bytesRead );
			outputBytes = memStream.ToArray();
			memStream.Close();
			memStream = null;
		}
		else
		{
			MemoryStream memStream = new MemoryStream ( MEMORY_STREAM_SIZE );
			byte[] bytesToRead = new byte[NORMAL_BUFFER_SIZE];
			int numBytesToRead = 0;
			int numBytesRead = 0;
			long numBytesNeeded = numBytes;
			while ( numBytesNeeded > 0 )
			{
				numBytesToRead = Math.Min ( NORMAL_BUFFER_SIZE, (int) numBytesNeeded );
				numBytesRead = ServerUtil.ReadDataFromSocket ( socket, nSessionID, 
					ref bytesToRead, 0, numBytesToRead, "MessageBody.Receive() - Socket error reading the message body." );
				memStream.Write ( bytesToRead, 0, numBytesRead );
				numBytesNeeded -= numBytesRead;
			}

			SOSLogger.InfoFormat ( "{0}: MessageBody.Receive() read {1} bytes.", 
									nSessionID, numBytes - numBytesNeeded );

			outputBytes = memStream.ToArray();
			memStream.Close();
			memStream = null;
		}
	}

	/// <summary>
	/// Send the contents of a file without encryption.
	/// </summary>
	/// <param name="socket">The underlying socket to use.</param>
	/// <param name="fsSrc">The source stream.</param>
	private static bool _SendBig ( Socket socket, FileStream fsSrc )
	{
		try
		{
			long lenFileToSend = fsSrc.Length;
			long lenFileSent = 0L;

			fsSrc.Seek ( 0, SeekOrigin.Begin );
			BufferedStream buffer = new BufferedStream ( fsSrc, BIG_DISK_BUFFER_SIZE );
			byte[] bytesToRead = new byte[BIG_SOCKET_BUFFER_SIZE];			// The number of bytes to read into our buffer
			int numBytesRead = buffer.Read ( bytesToRead, 0, BIG_SOCKET_BUFFER_SIZE );		// The actual number of bytes read
	
			while ( numBytesRead > 0 )
			{
				lenFileSent += ServerUtil.SendDataOnSocket ( socket, bytesToRead, 0, numBytesRead,
					"MessageBody._SendBig() did not send all of the big file data." );
				numBytesRead = buffer.Read ( bytesToRead, 0, BIG_SOCKET_BUFFER_SIZE );
			}
			SOSLogger.InfoFormat ( "MessageBody._SendBig() sent {0} of {1} bytes.",
				lenFileSent, lenFileToSend );
			return true;
		}
		catch ( Exception ex )
		{
			SOSLogger.ErrorFormat ( "Exception in _SendBig(): {0}", ex.Message );
			return false;
		}
	}

	/// <summary>
	/// Create a temporary, encrypted file to be sent.
	/// IMPORTANT:  The file must be deleted afterward.
	/// </summary>
	/// <param name="crypto">The object used to encrypt.</param>
	/// <param name="fsSrc">The source stream.</param>
	private static FileStream _EncryptBig ( Crypto crypto, FileStream fsSrc )
	{
		string fileNameEnc = fsSrc.Name + ".enc";
		FileStream fs_enc = null;

		try
		{
			fsSrc.Seek ( 0, SeekOrigin.Begin );
			BufferedStream buffer_src = new BufferedStream ( fsSrc, BIG_DISK_BUFFER_SIZE );
			fs_enc = new FileStream ( fileNameEnc, FileMode.Create, FileAccess.Write );
			BufferedStream buffer_enc = new BufferedStream ( fs_enc );

			byte[] bytesIV = new byte[8];
			SharedUtils.GetRandomNumber ( bytesIV, 8 );
			buffer_enc.Write ( bytesIV, 0, bytesIV.Length );

            string strBodySizeHack16 = fsSrc.Length.ToString();
            int iPad = strBodySizeHack16.Length;
            for ( int i = iPad; i < 16; ++i )
            {
                strBodySizeHack16 += " ";
            }

			byte[] bytesEncryptedBodySize16 = crypto.Encrypt ( bytesIV, strBodySizeHack16 );
			buffer_enc.Write ( bytesEncryptedBodySize16, 0, bytesEncryptedBodySize16.Length );

			byte[] bytesPlain = new byte[BIG_CRYPTO_BUFFER_SIZE];
			byte[] bytesEcrypted = new byte[BIG_CRYPTO_BUFFER_SIZE];
			int numBytesRead = buffer_src.Read ( bytesPlain, 0, BIG_CRYPTO_BUFFER_SIZE );
			while ( numBytesRead > 0 )
			{
				crypto.Encrypt ( bytesIV, bytesPlain, bytesEcrypted );

				// TRICKY CODE - Since we're messing with crypto, we need to ensure numBytesRead is a 
				// multiple of 8  The way we actually do this is to write the incoming numBytesRead
				// multiple of 8 bytes, but add extra bytes to the stream.  When we unroll the 
				// stream, we remember the numBytesRead since we know it's the first number of
				// bytes we unroll...
				int num2write = numBytesRead;
				if ( num2write < BIG_CRYPTO_BUFFER_SIZE )
				{
					if ( num2write < 8 )
					{
						num2write = 8;
					}
					else
					{
						int leftOver = num2write % 8;
						if ( leftOver > 0 )
						{
							num2write += 8 - ( leftOver );
						}
					}
				}
				buffer_enc.Write ( bytesEcrypted, 0, num2write );
				numBytesRead = buffer_src.Read ( bytesPlain, 0, BIG_CRYPTO_BUFFER_SIZE );
			}

			buffer_enc.Close();
			fs_enc.Close();

			return new FileStream ( fileNameEnc, FileMode.Open, FileAccess.Read );
		}
		catch ( Exception ex )
		{
			SOSLogger.ErrorFormat ( "Exception in _EncryptBig(): {0}", ex.Message );
			if ( fs_enc != null )
			{
				fs_enc.Close();
			}
			File.Delete ( fileNameEnc );
			return null;
		}
	}

	/// <summary>
	/// Send the contents of a file (encrypted or not).
	/// </summary>
	/// <param name="socket">The underlying socket to use.</param>
	/// <param name="crypto">The object used to perform encrypted/decrypted.</param>
	/// <param name="fsSrc">The file to send.</param>
	public static bool SendBig ( Socket socket, Crypto crypto, FileStream fsSrc )
	{
		if ( fsSrc == null || socket == null )
		{
			return false;
		}

		if ( fsSrc.CanRead == false )
		{
			return false;
		}

		if ( fsSrc.Length < 1 )
		{
			return false;
		}

		if ( crypto == null )
		{
			return _SendBig ( socket, fsSrc );
		}

		FileStream fsTmp = _EncryptBig ( crypto, fsSrc );
		if ( fsTmp == null )
		{
			return false;
		}
		bool retStatus = _SendBig ( socket, fsTmp );
		fsTmp.Close();
		File.Delete ( fsTmp.Name );
		return retStatus;
	}

	/// <summary>
	/// Receive the bytes requested and place them into a file.
	/// </summary>
	/// <param name="socket">Socket to read from.</param>
	/// <param name="nSessionID">The session associated with the socket.</param>
	/// <param name="strFileDst">The fileame to write into.</param>
	/// <param name="nBytesWanted">The number of bytes to read expected to receive.</param>
	/// <returns>A FileStream object positioned at the beginning of the new file.</returns>
	private static FileStream _ReceiveBig ( Socket socket, int nSessionID, string strFileDst, long nBytesWanted )
	{
		FileStream fsDst = null;
		bool fError = false;
		try
		{
			byte[] bufferBytes = new byte[BIG_SOCKET_BUFFER_SIZE];

			using ( fsDst = new FileStream ( strFileDst, FileMode.Create, FileAccess.Write ) )
			{
				long nTotalBytesToRead = nBytesWanted;
				int nBytes2Read;
				int nBytesRead;

				do
				{
					nBytes2Read = (int) Math.Min ( BIG_SOCKET_BUFFER_SIZE, nBytesWanted );
					nBytesRead = ServerUtil.ReadDataFromSocket ( socket, nSessionID, ref bufferBytes, 0,
							nBytes2Read, "MessageBody._RecieveBig() - Socket error reading the message body." );
					fsDst.Write ( bufferBytes, 0, nBytesRead );
					nBytesWanted -= nBytesRead;
				}
				while ( nBytesWanted > 0 );
				SOSLogger.InfoFormat ( "{0}: MessageBody._ReceiveBig() read {1} bytes.", nSessionID, nTotalBytesToRead );
			}
		}
		catch ( Exception ex )
		{
			SOSLogger.ErrorFormat ( "{0}: Exception in _ReceiveBig()- {1}", nSessionID, ex.Message );
			fError = true;
		}

		if ( nBytesWanted == 0 )
		{
			return new FileStream ( strFileDst, FileMode.Open, FileAccess.Read );
		}

		// Logically speaking, if this is hit, we hit the Exception above...
		if ( nBytesWanted > 0 && !fError )
		{
			SOSLogger.ErrorFormat ( "{0}: Exception in _ReceiveBig()- Bytes received doesn't match the bytes specified.", nSessionID );
		}

		// Failed, so delete the temp file...
		try
		{
			if ( File.Exists ( strFileDst ) )
			{
				File.Delete ( strFileDst );
			}
		}
		catch ( Exception ex )
		{
			SOSLogger.ErrorFormat ( "{0}: MessageBody._ReceiveBig() did not delete the temp file- {1}.  {2}", 
				nSessionID, strFileDst, ex.Message );
		}
		return null;
	}

	/// <summary>
	/// Decrypt bytes from an already-read file.
	/// </summary>
	/// <param name="crypto">The crypto itself.</param>
	/// <param name="fsSrc">The already-read file stream.</param>
	/// <param name="fileName">The FILENAME to create and write the decrypted stream to.</param>
	/// <param name="lenDstFileExpected">The expected size of the decrypted body.</param>
	/// <returns>A proper file handle for the decrypted bytes.</returns>
	private static FileStream _DecryptBig ( Crypto crypto, FileStream fsSrc, 
		string fileName, long lenDstFileExpected )
	{
		if ( fsSrc == null ||  fsSrc.CanRead == false )
		{
			return null;
		}

		// We actually require at least 24 bytes for the IV and the encrypted body length
		if ( fsSrc.Length < 24 )
		{
			return null;
		}

		FileStream fs_dec = null;
		try
		{
			fsSrc.Seek ( 0, SeekOrigin.Begin );
			BufferedStream buffer_src = new BufferedStream ( fsSrc, BIG_DISK_BUFFER_SIZE );
			fs_dec = new FileStream ( fileName, FileMode.Create, FileAccess.Write );
			BufferedStream buffer_dec = new BufferedStream ( fs_dec, BIG_DISK_BUFFER_SIZE );

			// The (plain text) Initialization Vector is the first 8 bytes...
			byte[] bytesIV = new byte[8];
			byte[] bytesEcrypted = new byte[16];
			byte[] bytesDecrypted = new byte[16];

			// Read the Init Vector and 16 bytes that hold the body size...
			buffer_src.Read ( bytesIV, 0, bytesIV.Length );
			buffer_src.Read ( bytesEcrypted, 0, bytesEcrypted.Length );
			crypto.Decrypt ( bytesIV, bytesEcrypted, bytesDecrypted );
			string strBytesLen2ReadHack = ServerUtil.BlocksToString ( bytesDecrypted );

            // SURGICAL TRIM TO REMOVE WHERE WE PADDED THE NUMBER WITH BEFORE ENCRYPING...
            int iEnd = strBytesLen2ReadHack.IndexOf ( " " );
            if ( iEnd != -1 )
            {
                strBytesLen2ReadHack = strBytesLen2ReadHack.Substring ( 0, iEnd );
            }

            long lenBody2Read = long.Parse ( strBytesLen2ReadHack );
			if ( lenBody2Read != lenDstFileExpected )
			{
				// OPERATION_FAILED
				throw new ServerException ( ProtocolMessage.OPERATION_FAILED, 
					"Bytes received doesn't match the bytes specified." );
			}

			byte[] bytes2Read = new byte[BIG_CRYPTO_BUFFER_SIZE];
			byte[] bytesBodyDecrypted = new byte[BIG_CRYPTO_BUFFER_SIZE];
			long lenBody2WriteLeft = lenBody2Read;
			int numBytesRead = buffer_src.Read ( bytes2Read, 0, BIG_CRYPTO_BUFFER_SIZE );
			while ( numBytesRead > 0 )
			{
				crypto.Decrypt ( bytesIV, bytes2Read, bytesBodyDecrypted );
				long num2write = Math.Min ( lenBody2WriteLeft, numBytesRead );
				buffer_dec.Write ( bytesBodyDecrypted, 0, (int) num2write );
				lenBody2WriteLeft -= num2write;
				// Really only happens if someone sent us more bytes then the 
				// size in the crypto header...
				if ( lenBody2WriteLeft == 0 )
				{
					break;
				}
				numBytesRead = buffer_src.Read ( bytes2Read, 0, BIG_CRYPTO_BUFFER_SIZE );
			}

			buffer_dec.Close();
			fs_dec.Close();

			if ( lenBody2WriteLeft == 0 )
			{
				// SUCCESS!!
				return new FileStream ( fileName, FileMode.Open, FileAccess.Read );
			}
			else
			{
				// FAIL - the size in the crypto header was larger than actual bytes received!
				throw new ServerException ( ProtocolMessage.OPERATION_FAILED, 
					"Bytes received doesn't match the bytes specified." );
			}
		}
		catch ( Exception ex )
		{
			SOSLogger.ErrorFormat ( "Exception in _DecryptBig(): {0}", ex.Message );
			if ( fs_dec != null )
			{
				fs_dec.Close();
			}
			File.Delete ( fileName );
			return null;
		}
	}

	/// <summary>
	/// Receives bytes sent from a SourceSafe client representing a 
	/// specific amount of data sent.  If the data is 
	/// encrypted, pass a crypto and the associated session number.
	/// 
	/// This method writes the incoming bytes to a file.
	/// 
	/// NOTE: The socket must be in a state where the next
	/// bytes are the file to receive. (DOH!)
	/// </summary>
	/// <param name="fileName">The file to write to.  Any existing data is overwritten.</param>
	/// <param name="socket">The socket to read the message body from.</param>
	/// <param name="nSessionID">Session the client belongs to.</param>
	/// <param name="numBytesBody">The number of bytes expected to be read.</param>
	/// <param name="crypto">The crypto to use to decrypt the message body.</param>
	/// <returns>A stream used to write the message body into a file.</returns>
	public static FileStream ReceiveBig ( String fileName, Socket socket, 
		int nSessionID, long numBytesBody, Crypto crypto )
	{
		if ( fileName == null || socket == null )
		{
			return null;
		}

		// This should be sizeof(IV) + sizeof(cryptoheader) + sizeof(buffer)...
		// Since we know the encryption and cipher, we can hard-code these values...
		if ( crypto == null )
		{
			return _ReceiveBig ( socket, nSessionID, fileName, numBytesBody );
		}

		long lenBuff = numBytesBody;
		if ( lenBuff < 8 )
		{
			lenBuff = 8;
		}
		else
		{
			long mod = lenBuff % 8;
			if ( mod > 0 )
			{
				lenBuff += 8 - mod;
			}
		}
		long lenSrcFile2Write = 24 + lenBuff;

		string fileNameEnc = fileName + ".dec";
		FileStream fsTmp = _ReceiveBig ( socket, nSessionID, fileNameEnc, lenSrcFile2Write );
		if ( fsTmp == null )
		{
			return null;
		}

		FileStream fsDecrypted = _DecryptBig ( crypto, fsTmp, fileName, numBytesBody );
		try
		{
			fsTmp.Close();
			File.Delete ( fsTmp.Name );
		}
		catch ( Exception ex )
		{
			SOSLogger.ErrorFormat ( "{0}: MessageBody.ReceiveBig() did not delete the temp file generated from MessageBody._ReceiveBig()- {1}.  {2}", 
				nSessionID, fsTmp.Name, ex.Message );
		}
		return fsDecrypted;
	}
	#endregion -static- Receive methods...
}

}
