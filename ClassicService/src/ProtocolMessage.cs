using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ClassicService
{
	/// <summary>
	/// A message on the wire is its number, CR LF, then one "Name:Value" line ending in CR LF per
	/// header, then an empty CR LF line. Encrypted messages wrap that text behind an 8-byte IV and
	/// a 16-byte encrypted length.
	/// </summary>
	public class ProtocolMessage
	{
		//
		// Class level Constants
		//	

		//Defines how large the memory stream buffer should be when sending back a message.  
		//This setting will grow as messages become longer, or as SOS supports longer messages.
		const int MEMORY_STREAM_SIZE = 1024;

		//Defines how large the file stream header buffer should be.  
		//This setting will grow as messages become longer, or as SOS supports longer messages.
		const int HEADER_BUFFER_SIZE = 4096;

		//WSAETIMEDOUT constant (Windows Sockets API error constant)
		public const int WSAETIMEDOUT = 10060;

		//Protocol message IDs
		public const int LOGIN = 100;
		public const int GET_PROJECT_TREE = 101;
		public const int GET_FILE_LIST = 102;
		public const int CREATE_PROJECT = 103;
		public const int ADD_FILE = 104;
		public const int GET_FILE = 105;
		public const int LOCK_FILE = 106;
		public const int UNLOCK_FILE = 107;
		public const int GET_FILE_HISTORY = 108;
		public const int ADD_LABEL = 109;
		public const int CHECKIN = 110;
		public const int GET_PROJECT = 111;
		public const int GET_FILE_INFO = 112;
		public const int DELETE = 113;
		public const int RENAME = 114;
		public const int CHECKOUT_PROJECT = 115;
		public const int SHARE_FILE = 116;
		public const int GET_PROJECT_HISTORY = 117;
		public const int PIN_FILE = 118;
		public const int UNPIN_FILE = 119;
		public const int DEPLOY = 120;
		public const int BRANCH = 121;
		public const int SEARCH = 122;
		public const int NOOP = 123;
		public const int CHANGE_PASSWORD = 124;
		public const int SHARE_PROJECT = 125;
		public const int GET_PROPERTIES = 126;
		public const int RECOVER = 127;
		public const int PURGE = 128;
		public const int MOVE_PROJECT = 129;
		public const int MOVE_FILE = 130;
		public const int GET_BUGS = 131;
		public const int UPDATE_BUGS = 132;
		public const int SET_PROPERTIES = 133;
		public const int DOES_PROJECT_EXIST = 134;
		public const int GET_FILE_REMOTE_INFO = 135;
		public const int META_SERVER_INFO = 198;
		public const int EXIT = 199;
		public const int CHALLENGE = 200;
		public const int PROJECT_TREE = 201;
		public const int FILE_LIST = 202;
		public const int FILE = 203;
		public const int FILE_HISTORY = 204;
		public const int FILE_INFO = 205;
		public const int PROJECT_HISTORY = 206;
		public const int SEARCH_RESULTS = 207;
		public const int PROPERTIES = 208;
		public const int BUGS = 209;
		public const int SECURE_CHALLENGE = 250;
		public const int SUCCESS = 300;
		public const int CHECKIN_COMPLETE = 301;
		public const int FILE_UNLOCKED = 302;
		public const int FILE_ADDED = 303;
		public const int FILE_LOCKED = 304;
		public const int OPERATION_FAILED = 400;
		public const int NO_SUCH_FILE_OR_PROJECT = 401;
		public const int NOT_LOCKED = 402;
		public const int AUTHENTICATION_FAILED = 403;
		public const int MISSING_HEADER = 404;
		public const int INVALID_LABEL = 405;
		public const int INVALID_VERSION = 406;
		public const int UNRECOGNIZED_MESSAGE = 407;
		public const int INVALID_PROTOCOL_VERSION = 408;
		public const int ALREADY_EXISTS = 409;
		public const int ALREADY_LOCKED = 410;
		public const int UNAUTHORIZED_USER = 411;
		public const int SERVER_EXPIRED = 412;
		public const int KEY_NOT_FOUND = 413;
		public const int KEY_EXPIRED = 414;
		public const int INVALID_KEY = 415;
		public const int BAD_SRCSAFE_INI = 416;
		public const int MISSING_SRCSAFE_AUTO = 417;
		public const int MISSING_CRYPTO = 418;
		public const int CHECKIN_MERGE_FAILED = 419;
		public const int FAILED_DATABASE_OPEN = 420;
		public const int BAD_PERMISSIONS = 421;
		public const int PINNED_TO_VERSION = 422;
		public const int INVALID_BUG_TRACKING_LOGIN = 423;
		public const int INVALID_BUG_TRACKING_URL = 424;
		public const int EXCEPTION_IN_BUG_TRACKING = 425;
		public const int INVALID_REGEX = 426;
		public const int FROM_LABEL_NOT_FOUND = 427;
		public const int TO_LABEL_NOT_FOUND = 428;
		public const int BOTH_LABELS_NOT_FOUND = 429;
		public const int FROM_LABEL_FOUND_BEFORE_TO = 430;
		public const string COOKIE_REMOVE_LOCAL_COPY = "Remove Local Copy";

		//
		// Private Class Members
		//
		private int _number;
		/// <summary>
		/// Keys are header names in upper case, so header lookups ignore case and a later header
		/// replaces an earlier one whose name differs only in case.
		/// </summary>
		private System.Collections.Specialized.HybridDictionary _headers;
		private object _userData;
		private bool _bCompress;
		private Crypto _crypto;

		//
		// Constructor(s)
		//
		public ProtocolMessage(Crypto crypto)
		{
			// A null crypto makes Send write plaintext. ParseStream uses its own crypto argument,
			// not this field.
			_crypto = crypto;
			_number = 0;
			_headers = new System.Collections.Specialized.HybridDictionary();
			_userData = null;
			_bCompress = false;
		}
        public int Number
        {
            get
            {
                return (_number);
            }
            set
            {
                _number = value;
            }
        }
	
		/// <summary>
		/// Get and Set the UseCompression property
		/// </summary>
		public bool Compress
		{
			get
			{
				return _bCompress;
			}
			set
			{
				_bCompress = value;
			}
		}


        public object UserData
        {
            get
            {
                return (_userData);
            }
            set
            {
                _userData = value;
            }
        }
		/// <summary>
		/// Reads a stream of data from the specified socket and returns a parsed
		/// ProtocolMessage using it.
		/// </summary>
		/// <param name="socket">The socket from which the stream is to be read</param>
		/// <param name="nSessionID"></param>
		/// <returns></returns>
        public static ProtocolMessage ParseStream(Socket socket, int nSessionID, Crypto crypto)
		{
            // Stays null, and is returned as null, when there is no socket, when nothing was read
            // before a failure, or when the first read timed out.
            ProtocolMessage message = null;       
			SocketException socketException=null;
			bool bRethrowIfNoBytesRead = true;

			if(socket == null)
			{
                SOSLogger.ErrorFormat("{0}: ProtocolMessage.ParseStream()... no socket to read from.", nSessionID);
				return (message);
			}
            int nBytesRead = 0;
            // Every header name and every value is copied into this buffer, so neither may exceed
            // 4096 bytes; a longer one runs past the array and throws.
            byte[] headerBlock = new byte[HEADER_BUFFER_SIZE];  //This should only be used for reading the header name and value             
			bool bStoreByte = true;
            string sMessageID = String.Empty;
           
			//Check to see if we are getting an encrypted stream or not
			if(crypto != null)
			{
    		    // Read as one 24-byte block because the length cannot be decrypted until the IV
    		    // and all 16 length bytes have arrived.
    		    byte[] nextData = new byte[24];  //First 8 bytes is the IV, the next 16 is the encrypted # of bytes in the next block

    			//returns netbytes read
    			try
    			{
                    nBytesRead = ServerUtil.ReadDataFromSocket(socket, nSessionID, ref nextData, 0, 24, "ProtocolMessage.ParseStream() - Socket error reading the crypto header.");
                    SOSLogger.InfoFormat("{0}: ProtocolMessage.ParseStream() read {1} bytes for the crypto header.", nSessionID, nBytesRead);
    			}
    			catch(Exception ex)
    			{
    				// SocketException
    				socketException = ex as SocketException;
    				//Added WSAETIMEDOUT constant (Windows Sockets API error constant).
    				if(socketException==null||(socketException!=null&&socketException.ErrorCode!=WSAETIMEDOUT))
    				{
    					// When the failed read counted no bytes, the error is logged at debug
    					// level and the method returns null instead of rethrowing.
    					if(nBytesRead==0)
    					{
    						bRethrowIfNoBytesRead = false;
    					}
    					if(socketException==null)
    					{
                            string sErr = string.Format("{0}: ProtocolMessage.ParseStream() Get Crypto Header {1}  Read {2} bytes for the crypto header.", nSessionID, ServerUtil.GetSocketIOExceptionMessage(ex), nBytesRead);
    						if(nBytesRead==0)
    						{
    							SOSLogger.Debug(sErr);
    						}
    						else
    						{
    							SOSLogger.Error(sErr);
    						}
    					}

    					if(bRethrowIfNoBytesRead)
    					{
    						throw;
    					}		
    				}
    				else
    				{
    					//Reset bytes read to 0
    					nBytesRead = 0;
    				}
    			}

                // After a timeout or a zero-byte read nothing is parsed, and null is returned.
                bool bTryRead = nBytesRead > 0;

                if(bTryRead)
    			{

                    //First handle the crypto header - which is lookin like this:
                    //      IV + #ofBytes in next block + next block
                    /*
                    |--First 8 bytes: IV|--Next 16 Bytes: #bytes in the next block (some portion encrypted)--|--Next N Bytes: Depends on previous block  --|
                    ------Block on header read------|----------------------------------------Remaining read----------------------------------------------|
                    */

                    byte[] IV = new byte[8];
                    System.Array.Copy(nextData, IV, 8);

                    byte[] val = new byte[16];
                    System.Array.Copy(nextData, 8, val, 0, 16);

                    byte[] outVal = new byte[16];
                    // The same IV is used again for the body below; Send encrypts the length and
                    // the body with one IV.
                    crypto.Decrypt(IV, val, outVal);

                    //Parse the # bytes in the next block
                    string strBytesInBlock = ServerUtil.BlocksToString(outVal);

                    // Send pads the length text to 16 characters with spaces, so everything from
                    // the first space on is padding. For example, "57" followed by 14 spaces
                    // becomes "57".
                    int index = strBytesInBlock.IndexOf(" ");
                    if (index != -1)
                        strBytesInBlock = strBytesInBlock.Substring(0, index);
                    int nBytesInHeader = 0;
                    try
                    {
                        nBytesInHeader = Int32.Parse(strBytesInBlock);
                    }
                    catch (Exception ex)
                    {
                        string sConvert = String.Format("Exception converting \"{0}\" to an Int32.  Ex: {1}", (strBytesInBlock==null ? "(NULL)" : strBytesInBlock), ex.Message);
                        SOSLogger.ErrorFormat("{0}: ProtocolMessage.ParseStream() Get HeaderSize {1}", nSessionID, sConvert);
                        throw new ServerException(INVALID_KEY, sConvert);
                    }

                    //Calculate number of bytes to read The way the AES works - requires that you read blocks of 16.  Therefore, you may not read exactly
                    //	what you expect to, but shouldn't go outside the block - the EOS character should tell you when you are done with the block
                    int nBytesInNextBlock = nBytesInHeader;

                    // Rounds the byte count up to a multiple of 8, with a minimum of 8. For
                    // example, 3 becomes 8, 57 becomes 64 and 64 stays 64.
                    if (nBytesInNextBlock < 8)  //Don't want to try and decrypt less than 8 bytes at a time
                        nBytesInNextBlock = 8;
                    else
                    {
                        int mod = nBytesInNextBlock % 8;
                        if (mod > 0)
                        {
                            int padding = 8 - mod;
                            nBytesInNextBlock = nBytesInNextBlock + padding;
                        }
                    }

                    // The decrypted buffer can hold padding after the message text. Parsing stops
                    // at the empty CR LF line, not at the end of the buffer.
                    byte[] blocks = new byte[nBytesInNextBlock];
                    byte[] outBlocks = new byte[nBytesInNextBlock];

                    nBytesRead = ServerUtil.ReadDataFromSocket(socket, nSessionID, ref blocks, 0, nBytesInNextBlock, "ProtocolMessage.ParseStream() - Socket error reading the encrypted message.");
                    SOSLogger.InfoFormat("{0}: ProtocolMessage.ParseStream() read {1} bytes for the encrypted message.", nSessionID, nBytesRead);

                    //Re-use IV.
                    crypto.Decrypt(IV, blocks, outBlocks);

                    message = new ProtocolMessage(crypto);


                    StringBuilder sb = new StringBuilder();
                    int nStringPos = 0;
                    nBytesRead = 0;

                    // The ID is the text up to the first CR, at most 10 characters.
                    while (!(outBlocks[nStringPos] == 13) && (nBytesRead < 10) && (nBytesRead < outBlocks.Length))
                    {
                        sb.Append((Char)outBlocks[nStringPos++]);
                        nBytesRead++;
                    }

                    try
                    {
                        sMessageID = sb.ToString();
                        message.Number = int.Parse(sMessageID);
                    }
                    catch (Exception ex)
                    {
                        string sConvert = String.Format("Exception converting \"{0}\" to an Int32.  Ex: {1}", (sMessageID == null ? "(NULL)" : sMessageID), ex.Message);
                        SOSLogger.ErrorFormat("{0}: ProtocolMessage.ParseStream() Get ProtocolMessage ID {1}", nSessionID, sConvert);
                        throw new ServerException(UNRECOGNIZED_MESSAGE, sConvert);
                    }

                    // Skips the CR LF after the ID. nStringPos and nBytesRead are equal here, so
                    // nBytesRead now points at the first header byte.
                    nBytesRead += 2;

                    // A CR at the start of a header line is the empty line that ends the message.
                    while (true)
                    {
                        //Loop through all headers.
                        if (outBlocks[nBytesRead] == 13)
                        {
                            nBytesRead++;
                            break;
                        }

                        ProtocolHeader header = new ProtocolHeader();

                        //read in the Name of the header
                        int nCurrPos = 0;
                        // 58 is ':'. The name ends at the first colon, so a value may contain
                        // colons but a name may not.
                        while (outBlocks[nBytesRead] != 58)
                        {
                            headerBlock[nCurrPos++] = outBlocks[nBytesRead++];
                        }
                        header.Name = ServerUtil.BlocksToString(headerBlock, 0, nCurrPos);

                        nBytesRead++;       //Skip over the colon

                        nCurrPos = 0;

                        while (true)        //Read in the Value of the header.
                        {
                            bStoreByte = true;
                            // Only CR followed by LF ends a value. A CR without an LF is dropped,
                            // and the byte after it is stored.
                            if (outBlocks[nBytesRead] == 13)    //Is a CR, so could be end of message
                            {
                                if (outBlocks[nBytesRead + 1] == 10) //Is LF so this indeed is the end of the message.
                                {
                                    break;
                                }
                                else    //Not LF Continue
                                {
                                    nBytesRead++;   //Move passed CR
                                    headerBlock[nCurrPos++] = outBlocks[nBytesRead++];  //Move newly identified char into the header block
                                    bStoreByte = false;
                                }
                            }

                            if (bStoreByte)
                            {
                                headerBlock[nCurrPos++] = outBlocks[nBytesRead++];
                            }
                        }

                        header.Value = ServerUtil.BlocksToString(headerBlock, 0, nCurrPos);

                        message.AddHeader(header);
                        // Skips the CR LF that ended this value.
                        nBytesRead += 2;
                    }                    
                }  
			}	//	end of reading encrypted message
			else	//	the stream is NOT encrypted!
			{
				// Holds the ID digits. Bytes that are not filled stay zero.
				byte[] idBlock = new byte[10];  //10 digit message number
				byte[] byteReadForID = new byte[1];	//Used to read one byte at a time to determine end of ID
				byte[] byteRead = new byte[1];	//Used to read one byte at a time to determine end of each header
				int nBytesReadTemp=0;

				//returns netbytes read
				try
				{
                    //Read byte by byte into the id block until CR-LF is found
                    nBytesRead = ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteReadForID, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading protocol message number");

                    // nBytesRead counts the byte just read, so it is one ahead of the index it
                    // fills. The loop stops at CR, when a read returns nothing, or when the count
                    // reaches 10, so at most nine digits are stored.
                    while ((byteReadForID[0] != 13) && (nBytesRead < 10) && (nBytesRead > 0))
                    {
                        idBlock[nBytesRead - 1] = byteReadForID[0];
                        nBytesRead += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteReadForID, 0, 1, "ProtocolMessage.ParseStream() - Socket error subsequent reads of the protocol message number.");
                    }

                    //Read the LF
                    nBytesRead += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteReadForID, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading the protocol message number LF.");

                    // Carries the running total for the log line after the headers, because
                    // nBytesRead is reused below as the index into headerBlock.
                    nBytesReadTemp = nBytesRead;
				}
				catch(Exception ex)
				{
					// SocketException
					socketException = ex as SocketException;
					//Added WSAETIMEDOUT constant (Windows Sockets API error constant).
					if(socketException==null||(socketException!=null&&socketException.ErrorCode!=WSAETIMEDOUT))
					{
						if(nBytesRead==0)
						{
							bRethrowIfNoBytesRead = false;
						}
						if(socketException==null)
						{
                            string sErr = string.Format("{0}: ProtocolMessage.ParseStream() Get ProtocolMessage ID {1}  BytesRead {2} of 10 (allowed).", nSessionID, ServerUtil.GetSocketIOExceptionMessage(ex), nBytesRead);
							if(nBytesRead==0)
							{
								SOSLogger.Debug(sErr);
							}
							else
							{
								SOSLogger.Error(sErr);
							}
						}

						if(bRethrowIfNoBytesRead)
						{
							throw;
						}		
					}
					else
					{
						//Reset bytes read to 0
						nBytesRead = 0;
					}
				}

				bool bTryRead = nBytesRead>0;

				if (bTryRead) // Even though we are taking in a string, it only works reading one at a time.
				{
					message = new ProtocolMessage(crypto);

					try
					{
                        sMessageID = ServerUtil.BlocksToString(idBlock);
						message.Number = int.Parse(sMessageID);
					}
					catch (Exception ex)
					{
						string sConvert = String.Format("Exception converting \"{0}\" to an Int32.  Ex: {1}", (sMessageID==null?"(NULL)":sMessageID), ex.Message);
                        SOSLogger.ErrorFormat("{0}: ProtocolMessage.ParseStream() Get ProtocolMessage ID {1}", nSessionID, sConvert);
						throw new ServerException(UNRECOGNIZED_MESSAGE, sConvert);
					}

					//The nBytesReadTemp variable indicates the number of bytes that have been read from the socket.

					try
					{
                        //Start a loop where 1 byte is read into the byteRead array
                        nBytesReadTemp += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteRead, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading start of the protocol message headers.");

                        while (true)
                        {
                            // The LF after the closing CR is read here so that the next message
                            // starts on a fresh byte.
                            if (byteRead[0] == 13)
                            {
                                // Read the LF
                                nBytesReadTemp += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteRead, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading the protocol message header LF.");
                                break;
                            }

                            ProtocolHeader header = new ProtocolHeader();

                            //read in the Name of the header
                            nBytesRead = 0;
                            // 58 is ':'. Every name byte up to the colon is stored, one socket
                            // read per byte.
                            while (byteRead[0] != 58)
                            {
                                headerBlock[nBytesRead] = byteRead[0];
                                nBytesRead++;
                                nBytesReadTemp += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteRead, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading the protocol header name.");
                            }
                            header.Name = ServerUtil.BlocksToString(headerBlock, 0, nBytesRead);

                            //Skip the :
                            nBytesReadTemp += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteRead, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading the protocol message header value.");

                            //Read in the Value of the header.
                            nBytesRead = 0;

                            while (true)
                            {
                                bStoreByte = true;
                                if (byteRead[0] == 13)
                                {
                                    //Read the following byte into a separate buffer to check for LF
                                    nBytesReadTemp += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteReadForID, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading the protocol message header value LF.");


                                    // If it is LF, then definitely end
                                    if (byteReadForID[0] == 10)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // In this branch a CR without an LF is kept in the value.
                                        // The byte after it becomes the current byte and goes
                                        // through the loop again, so it can still start a CR LF.
                                        headerBlock[nBytesRead] = byteRead[0];
                                        nBytesRead = nBytesRead + 1;
                                        byteRead[0] = byteReadForID[0];
                                        bStoreByte = false;
                                    }
                                }

                                if (bStoreByte)
                                {
                                    headerBlock[nBytesRead] = byteRead[0];
                                    nBytesReadTemp += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteRead, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading the protocol message header value.");
                                    nBytesRead = nBytesRead + 1;
                                }
                            }

                            header.Value = ServerUtil.BlocksToString(headerBlock, 0, nBytesRead);

                            message.AddHeader(header);

                            //Read the next byte
                            nBytesReadTemp += ServerUtil.ReadDataFromSocket(socket, nSessionID, ref byteRead, 0, 1, "ProtocolMessage.ParseStream() - Socket error reading the next protocol message header.");
                        }

                        SOSLogger.InfoFormat("{0}: ProtocolMessage.ParseStream() read {1} bytes.", nSessionID, nBytesReadTemp);
					}
					catch(Exception ex)
					{
                        // Once the ID has been read, any read failure in the headers is logged and
                        // rethrown, whether or not bytes were read.
                        string sLog = String.Format("{0}: ProtocolMessage.PareseStream() Network Error {1}", nSessionID, ServerUtil.GetSocketIOExceptionMessage(ex));
                        SOSLogger.Error(sLog);
						throw;
					}
				}
			}	

			return (message);
		}

		/// <summary>
		/// Returns null for a null or empty key and for an absent header. Otherwise the lookup
		/// ignores case.
		/// </summary>
		public string GetHeaderValue(string strKey)
		{
			string strHeaderValue=null;

			if(strKey!=null&&strKey.Length>0)
			{
				string sUCaseKey = strKey.ToUpper();
                if (_headers.Contains(sUCaseKey))
				{
                    ProtocolHeader protHdr = (ProtocolHeader)_headers[sUCaseKey];
					if(protHdr!=null)
					{
						strHeaderValue = protHdr.Value;
					}
				}
			}

			return(strHeaderValue);
		}

		/// <summary>
		/// Sets the header in the dictionary, replacing any header
		/// of the same name.
		/// </summary>
		/// <param name="header">The new header to be added</param>
		/// <returns>True if header value could be set</returns>
		public bool AddHeader(ProtocolHeader header)
		{
			bool bHeaderSet = false;

            // Headers with a null or empty name are ignored and give false. The header keeps its
            // own spelling of the name, which ToString writes out.
            if(header!=null&&header.Name!=null&&header.Name.Length > 0)
			{
				_headers[header.Name.ToUpper()] = header;
				bHeaderSet = true;
			}

			return bHeaderSet;
		}

		/// <summary>
		/// Message-ID and Response-To survive the clear. Both are added back even if they were
		/// missing, then with a null value.
		/// </summary>
		public void RemoveAllHeaders()
		{
			string msgID = GetHeaderValue("Message-ID");
			string respTo = GetHeaderValue("Response-To");
			_headers.Clear();
			AddHeader(new ProtocolHeader("Response-To", respTo));
			AddHeader(new ProtocolHeader("Message-ID", msgID));
		}

        /// <summary>
        /// Removes the header value and corresponding header labels from the dictionary if they exist.
        /// </summary>
        /// <param name="strKey">The header key to be removed</param>
        public void RemoveHeader(string strKey)
        {
            if (strKey != null && strKey.Length > 0)
            {
                string sUCaseKey = strKey.ToUpper();
                if (_headers.Contains(sUCaseKey))
                {
                    _headers.Remove(sUCaseKey);
                }
            }
        }

		//
		// Summary:
		// Sends the ProtocolMessage object through the specified
		// socket. Method does not close the Socket.
		//
		// Parameters:
		//   socket - Valid Socket object.
		//
		// Returns:
		//   False if there is no connected socket, otherwise true.
		//
		public bool Send(Socket socket)
		{
			// Returns false only when the socket is missing or not connected. A failure during
			// encoding or sending is logged, and true is still returned.
			int nBytesToSend=0;
            int nBytesSent = 0;
            string sLogMsg;

            try
            {
                if (socket == null || !socket.Connected)
                {
                    SOSLogger.Error("ProtocolMessage.Send()... no socket to send on.");
                    return (false);
                }

                // The header stays in the set after Send, so the message carries it from then on.
                if (_bCompress)
                    AddHeader(new ProtocolHeader("Use-Compression", "yes"));

                        
                byte[] sendBytes = null;

                // Number must be non-zero. Otherwise ToString returns null, and the send fails
                // inside the try and is only logged.
                string messageString = this.ToString();

                if (_crypto != null)
                {
                    SOSLogger.InfoFormat("ProtocolMessage.Send() - Sending to client (encrypted) ({0}): {1}'{2}'", messageString.Length, Environment.NewLine, messageString);
                    MemoryStream stream = new MemoryStream(MEMORY_STREAM_SIZE);
                    byte[] IV = new byte[8];
                    // A fresh random IV is created for each message and sent in the clear, because
                    // the reader needs it to decrypt the length and the body.
                    SharedUtils.GetRandomNumber(IV, 8);

                    stream.Write(IV, 0, 8);

                    //Encrypt the length of the message into 16 bytes, and put 1 space in that byte block so that
                    //the client knows when to stop reading after it decrypts it.
                    string length = messageString.Length.ToString();

                    // Pads the character count to 16 characters with spaces, which matches the
                    // 16-byte length field the reader expects. For example, a 57-character message
                    // sends "57" followed by 14 spaces. A count of more than 16 digits cannot
                    // occur for an int.
                    int len = length.Length;
                    for (int i = len; i < 16; i++)
                    {
                        length = length + " ";
                    }

                    byte[] lengthString = _crypto.Encrypt(IV, length);
                    stream.Write(lengthString, 0, lengthString.Length);

                    byte[] dataString = _crypto.Encrypt(IV, messageString);
                    stream.Write(dataString, 0, dataString.Length);

                    sendBytes = stream.ToArray();
                    stream.Close();
                }
                else  //we are writing in plaintext...
                {
                    SOSLogger.InfoFormat("ProtocolMessage.Send() - Sending to client:{0}[{1}]", Environment.NewLine, messageString);
                    sendBytes = ServerUtil.StringToBlocks(messageString);
                }
                nBytesToSend = sendBytes.Length;
                nBytesSent = ServerUtil.SendDataOnSocket(socket, sendBytes, 0, nBytesToSend, "ProtocolMessage.Send() didn't send all of its bytes.");
                SOSLogger.InfoFormat("ProtocolMessage.Send() sent {0} of {1} bytes.", nBytesSent, nBytesToSend);
            }
	        catch(Exception ex)
            {
                sLogMsg = string.Format("Send failed: {0} (Sent {1} of {2} byte(s).)", ServerUtil.GetSocketIOExceptionMessage(ex), nBytesSent, nBytesToSend);
                SOSLogger.Error(sLogMsg);
            }
			return true;
		}

		//
		// Summary:
		// Returns a string representation of the ProtocolMessage.
		//
		// Returns:
		//   String representation of this ProtocolMessage.
		//
		public override string ToString()
		{
			// A message with Number 0 has no text form. For example, Number 300 with the header
			// Message-ID set to 5 gives "300\r\nMessage-ID:5\r\n\r\n".
			if(_number == 0)
			{
				return null;
			}

			StringBuilder sb = new StringBuilder(_number.ToString()); 

			sb.Append("\r\n");

			// Headers are written in the order the dictionary enumerates them, which is not
			// guaranteed to be insertion order.
			foreach (ProtocolHeader header in _headers.Values)
			{
				sb.AppendFormat("{0}:{1}{2}", header.Name, header.Value, "\r\n");
			}

			sb.Append("\r\n");

			return (sb.ToString());
		}

		public string ConvertToLogMessageString()
		{
			if(_number == 0)
			{
				return null;
			}

            // Headers are sorted by name so that the log text is the same however the dictionary
            // orders them.
            System.Collections.SortedList headers = new System.Collections.SortedList(_headers.Keys.Count);
            foreach (ProtocolHeader header in _headers.Values)
            {
                headers.Add(header.Name, header.Value);
            }

            {
                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("Msg {0} ({1}): ", DecodeID(_number), _number.ToString());

                foreach (string key in headers.Keys)
                {
                    sb.AppendFormat("{0}:{1}, ", key, headers[key]);
                }

                // Drops the trailing ", ". With no headers it drops the ": " after the ID instead.
                // For example, "Msg LOGIN (100): " becomes "Msg LOGIN (100)".
                sb.Remove(sb.Length - 2, 2);

                return (sb.ToString());
            }
		}


        /// <summary>
        /// Gives names only for the IDs listed in the switch. Any other value, including the 3xx
        /// and 4xx result codes and 133 to 135, gives "(Unknown)-" and the number. For example, 300
        /// gives "(Unknown)-300".
        /// </summary>
        public static string DecodeID(int nProtocolMsgID)
        {
            string sID = "(Unknown)";

            switch (nProtocolMsgID)
            {
                case LOGIN:
                    sID = "LOGIN";
                    break;
                case GET_PROJECT_TREE:
                    sID = "GET_PROJECT_TREE";
                    break;
                case GET_FILE_LIST:
                    sID = "GET_FILE_LIST";
                    break;
                case CREATE_PROJECT:
                    sID = "CREATE_PROJECT";
                    break;
                case ADD_FILE:
                    sID = "ADD_FILE";
                    break;
                case GET_FILE:
                    sID = "GET_FILE";
                    break;
                case LOCK_FILE:
                    sID = "LOCK_FILE";
                    break;
                case UNLOCK_FILE:
                    sID = "UNLOCK_FILE";
                    break;
                case GET_FILE_HISTORY:
                    sID = "GET_FILE_HISTORY";
                    break;
                case ADD_LABEL:
                    sID = "ADD_LABEL";
                    break;
                case CHECKIN:
                    sID = "CHECKIN";
                    break;
                case GET_PROJECT:
                    sID = "GET_PROJECT";
                    break;
                case GET_FILE_INFO:
                    sID = "GET_FILE_INFO";
                    break;
                case DELETE:
                    sID = "DELETE";
                    break;
                case RENAME:
                    sID = "RENAME";
                    break;
                case CHECKOUT_PROJECT:
                    sID = "CHECKOUT_PROJECT";
                    break;
                case SHARE_FILE:
                    sID = "SHARE_FILE";
                    break;
                case GET_PROJECT_HISTORY:
                    sID = "GET_PROJECT_HISTORY";
                    break;
                case PIN_FILE:
                    sID = "PIN_FILE";
                    break;
                case UNPIN_FILE:
                    sID = "UNPIN_FILE";
                    break;
                case DEPLOY:
                    sID = "DEPLOY";
                    break;
                case BRANCH:
                    sID = "BRANCH";
                    break;
                case SEARCH:
                    sID = "SEARCH";
                    break;
                case NOOP:
                    sID = "NOOP";
                    break;
                case CHANGE_PASSWORD:
                    sID = "CHANGE_PASSWORD";
                    break;
                case SHARE_PROJECT:
                    sID = "SHARE_PROJECT";
                    break;
                case GET_PROPERTIES:
                    sID = "GET_PROPERTIES";
                    break;
                case RECOVER:
                    sID = "RECOVER";
                    break;
                case PURGE:
                    sID = "PURGE";
                    break;
                case MOVE_PROJECT:
                    sID = "MOVE_PROJECT";
                    break;
                case MOVE_FILE:
                    sID = "MOVE_FILE";
                    break;
                case GET_BUGS:
                    sID = "GET_BUGS";
                    break;
                case UPDATE_BUGS:
                    sID = "UPDATE_BUGS";
                    break;
                case META_SERVER_INFO:
                    sID = "META_SERVER_INFO";
                    break;
                case EXIT:
                    sID = "EXIT";
                    break;
                case CHALLENGE:
                    sID = "CHALLENGE";
                    break;
                case PROJECT_TREE:
                    sID = "PROJECT_TREE";
                    break;
                case FILE_LIST:
                    sID = "FILE_LIST";
                    break;
                case FILE:
                    sID = "FILE";
                    break;
                case FILE_HISTORY:
                    sID = "FILE_HISTORY";
                    break;
                case FILE_INFO:
                    sID = "FILE_INFO";
                    break;
                case PROJECT_HISTORY:
                    sID = "PROJECT_HISTORY";
                    break;
                case SEARCH_RESULTS:
                    sID = "SEARCH_RESULTS";
                    break;
                case PROPERTIES:
                    sID = "PROPERTIES";
                    break;
                case BUGS:
                    sID = "BUGS";
                    break;
                case SECURE_CHALLENGE:
                    sID = "SECURE_CHALLENGE";
                    break;
                default:
                    sID = sID + "-" + nProtocolMsgID.ToString();
                    break;
            }

            return sID;
        }
	}
}
