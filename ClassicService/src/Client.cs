/*
 * Serves one connected client session of a source-control server over a socket and maps client
 * requests onto a SourceSafe database opened through COM. Start runs Run on a background thread:
 * Authorized sends a challenge with the list of databases, reads the client's LOGIN reply, then
 * calls Login. Login checks the protocol version, verifies the encrypted challenge and installs
 * the session key (secure mode only), opens the database and creates a per-session temp folder.
 * GetMessage then reads one request at a time, echoes its Message-ID and Client-Cookie, and hands
 * it to ProcessMessage, turning thrown errors into protocol error numbers. When the loop ends,
 * KillConnection releases the socket, temp files and database.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;
using SourceSafe6TypeLib;
using ClassicService.DragnetService;
using System.Collections.Generic;

namespace ClassicService
{
	public partial class Client
	{
		/// <summary>
		/// These codes are compared with the last four hex digits of a COMException ErrorCode, via
		/// EndsWith on its lowercase hex form, to pick the reply number.
		/// </summary>
		public const string HRESULT_NOT_FOUND = "d68f";
		public const string HRESULT_NOT_LOCKED = "d73c";
		public const string HRESULT_ALREADY_EXISTS = "d694";
		public const string HRESULT_INVALID_VERSION = "d689";
		public const string HRESULT_ALREADY_LOCKED = "d75a";
		public const string HRESULT_LOCKED_BY_USER = "d75b";
		public const string HRESULT_BAD_SRCSAFE_INI = "d822";
		public const string HRESULT_INVALID_PASSWORD = "d6c9";
		public const string HRESULT_USER_NOT_FOUND = "d6c2";
		public const string HRESULT_INVALID_ACCESS_CODE = "000a";
		public const string HRESULT_PINNED_TO_VERSION = "d757";
		private const string _DefaultAddComment = "";
		private const string _DefaultShareComment = "";
		private const string _DefaultCheckinComment = "";
		private const string _DefaultCheckoutComment = "";
		private const string _DefaultLabelComment = "";
		private const string _mantisServiceFile = "DragnetWebService.asmx";
		public const long BIG_FILE_SIZE = 20971520;
		public const int BIG_BUFFER_SIZE = 8192;

		/// <summary>
		/// Set to null by KillConnection, and other methods test for that null to stop talking to
		/// the client.
		/// </summary>
		private System.Net.Sockets.Socket _socket;
		private System.Threading.Thread _clientThread;
		/// <summary>
		/// Taken from the static NextId counter and written at the start of every log line for this
		/// session.
		/// </summary>
		private int _sessionID;
		private IVSStoSOSDatabase _database;
		private string _strDatabase;
		private string _strServerVersion;
		private string _username;
		private string _password;
		/// <summary>
		/// Null for an insecure connection. In secure mode it first holds the user's stored key,
		/// then the session key that Login installs with SetKey.
		/// </summary>
		private Crypto _crypto;
		private string _userTempDir;
		private string _clientAddress;
		private string _clientName;
		/// <summary>
		/// Per-client counter written as the Message-ID header of each outgoing message,
		/// zero-padded to eight digits, so 7 is sent as "00000007".
		/// </summary>
		private int _messageId;
		/// <summary>
		/// Temp file of the current request. It is deleted when a request fails in GetMessage and
		/// again when the connection is killed.
		/// </summary>
		private string _tmpFile;
		/// <summary>
		/// Length of the random challenge sent in Authorized. Unlike _nDefaultKeyLen, it is not
		/// changed by the client's Key Length header.
		/// </summary>
		private int _nChallengeBytes;
		/// <summary>
		/// Session key length. It starts equal to the challenge length but may be replaced by the
		/// client's Key Length header in Authorized.
		/// </summary>
		private int _nDefaultKeyLen;
		/// <summary>
		/// Cleared by KillConnection before Listener.PruneClients runs.
		/// </summary>
		private bool _inUse;
		/// <summary>
		/// True when the client's protocol major version matched an accepted version of 5.
		/// </summary>
		private bool _bIsClient_50;
		protected DragnetService.DragnetWebService _mantisService = null;
		private string _mantisUsername = null;
		private string _mantisPassword = null;
		/// <summary>
		/// Static, so every client shares this one dictionary, and Login refills it from the
		/// database's ini settings on each successful open.
		/// </summary>
		private static Dictionary<string, string> _hdIni = new Dictionary<string, string>();
		private static int _clientID = 0;

		public Client(System.Net.Sockets.Socket socket, bool secure, int nDefaultKeyLen, string strServerVer)
		{
			// Both lengths start equal, so the Content-Length computed in Authorized (list length
			// plus _nDefaultKeyLen) matches the challenge bytes actually sent.
			_nDefaultKeyLen = nDefaultKeyLen;
			_nChallengeBytes = nDefaultKeyLen;
			_strServerVersion = strServerVer;
			_inUse = true;
			_sessionID = Client.NextId();
			// With no socket, the constructor stops early and leaves both _socket and _crypto
			// null.
			if (socket == null)
			{
				return;
			}
			_socket = socket;
			// A receive timeout makes blocking reads on an idle client fail instead of waiting
			// forever.
			if (BuildSettings.IdleMillis > 0)
				// Set the connection timeout in milliseconds
				_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, BuildSettings.IdleMillis);

			if (secure)
				_crypto = new Crypto(_nDefaultKeyLen);
			else
				_crypto = null;
		}

		//  Method to get next sequential client id.
		private static int NextId()
		{
			// The counter wraps back to 1 rather than overflowing into negative values. The value
			// before the increment is returned, so a counter at 5 returns 5 and stores 6.
			if ( _clientID == int.MaxValue)
			{
				_clientID = 1;
			}

			return _clientID++;
		}

		//Property to expose sessionId
		public int SessionId
		{
			get { return _sessionID; }
		}

		internal static void FinalReleaseComObject(object obj)
		{
			// Null and non-COM objects are ignored. For a COM object, all runtime-callable wrapper
			// references are released at once.
			if (obj != null && Marshal.IsComObject(obj))
			{
				Marshal.FinalReleaseComObject(obj);
			}
		}

		public void Start()
		{
			_clientThread = new Thread(new ThreadStart(Run));
			// A background thread does not keep the process alive at shutdown.
			_clientThread.IsBackground = true;
			_clientThread.Start();
		}
		//Start thread to log in
				public void Run()
				{
			try
			{
				// A failed authorization skips the message loop and falls straight through to
				// cleanup.
				if (Authorized())
				{
					// result starts true and the body is empty, so GetMessage is called again and
					// again until it returns false.
					for (bool result = true; result == true; result = GetMessage())
					{
					}
				}
			}
			catch (Exception e)
			{
				// Any exception escaping authorization or message handling only gets logged. The
				// connection is then torn down below like a normal exit.
				SOSLogger.ErrorFormat("{0}: Exception processing messages: {1}", _sessionID, e.Message);
			}
			// KillConnection clears InUse before PruneClients is called.
			KillConnection();
			Listener.PruneClients();
		}

		public void KillConnection()
		{
			SOSLogger.DebugFormat("{0}: Enter KillConnection()", _sessionID);
			_inUse = false;

			if (_socket != null)
			{
				try
				{
					if (_socket.Connected)
					{
						// LingerOption with false disables lingering, so the 3 has no effect.
						// Shutdown of both directions comes before Close.
						LingerOption linger = new LingerOption(false, 3);
						_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, linger);
						_socket.Shutdown(SocketShutdown.Both);
					}
				}
				catch
				{ }
				finally
				{
					// Close runs and _socket is nulled even if the shutdown threw, so later calls
					// see the connection as gone.
					try
					{
						_socket.Close();
					}
					catch
					{ }

					_socket = null;
				}
			}

			SOSLogger.WarnFormat("{0}: User {1} disconnected from {2}.", _sessionID, _username, _clientName);

			if (_tmpFile != null)
			{
				if (File.Exists(_tmpFile))
				{
					try
					{
						// _tmpFile is cleared only when the delete succeeds.
						File.Delete(_tmpFile);
						_tmpFile = null;
					}
					catch (Exception e)
					{
						SOSLogger.ErrorFormat("{0}: Error removing temp file '{1}':{2}", _sessionID, _tmpFile, e.Message);
					}
				}
			}

			if (_userTempDir != null)
			{
				// If the user temp folder exists then attempt to delete it.
				if (Directory.Exists(_userTempDir))
				{
					try
					{
						// Ensure that all the files have normal attributes, and are unlocked.
						String[] Files = Directory.GetFileSystemEntries(_userTempDir);
						foreach (String fileName in Files)
						{
							try
							{
								File.SetAttributes(fileName, FileAttributes.Normal);
							}
							catch
							{
							}
						}

						// Remove the directory and sub directories.
						Directory.Delete(_userTempDir, true);
					}
					catch (Exception err)
					{
						SOSLogger.ErrorFormat("{0}: Error removing user temp folder '{1}'.", _sessionID, _userTempDir);
						SOSLogger.ErrorFormat("\t{0}", err.Message);
					}
				}
			}

			if (_database != null)
			{
				try
				{
					_database.Close();
					_database = null;
					// The COM database reference is dropped before the collection is forced.
					GC.Collect();
					SOSLogger.FatalFormat("{0}: VSS database closed for the session id {0}.", _sessionID);
				}
				catch (Exception e)
				{
					SOSLogger.ErrorFormat("{0}: Error closing the database connection. {1}", _sessionID, e.Message);
				}
			}

			SOSLogger.DebugFormat("{0} - Exit KillConnection()", _sessionID);
		}

		public string Name
		{
			get { return _clientName; }
		}

		public string Ip
		{
			get { return _clientAddress; }
		}

		public bool InUse
		{
			get { return _inUse; }
		}

		public static DateTime Time_T2DateTime(uint time_t)
		{
			// Converts Unix seconds to FILETIME ticks: each second is 10,000,000 ticks of 100 ns,
			// and the constant is the tick count from the FILETIME base to the Unix epoch. So
			// time_t 86400 gives one day after the Unix epoch, in UTC.
			Int64 unix_estimated_ticks = (Int64)10000000 * time_t + 116444736000000000;
			return DateTime.FromFileTimeUtc(unix_estimated_ticks);
		}

		public static string ProjectPathCombine(string strProjectPath, string strFilename)
		{
			string strFile = string.Empty;
			// An empty or null project yields an empty string whatever the file name is. A null
			// file name is treated as empty.
			if (!string.IsNullOrEmpty(strProjectPath))
			{
				if (strFilename == null)
				{
					strFilename = string.Empty;
				}

				// A separator is added only when the project path lacks a trailing slash.
				// ("$/Proj", "a.txt") gives "$/Proj/a.txt", ("$/", "a.txt") gives "$/a.txt", and
				// ("$/Proj", null) gives "$/Proj/".
				if (!strProjectPath.EndsWith("/"))
				{
					strFile = string.Format("{0}/{1}", strProjectPath, strFilename);
				}
				else
				{
					strFile = string.Format("{0}{1}", strProjectPath, strFilename);
				}
			}

			return strFile;
		}

		public static Dictionary<string, string> HdIni
		{
			get
			{
				return _hdIni;
			}
		}

		private bool Authorized()
		{
			SOSLogger.DebugFormat("{0}: Enter Authorized()", _sessionID);
			ProtocolMessage message = new ProtocolMessage(null);
			// DateTime.MinValue means no expiration date is set.
			if (Server.ExpirationDate != DateTime.MinValue)
			{
				DateTime now = DateTime.Now;
				if (Server.ExpirationDate < now)
				{
					message.Number = ProtocolMessage.SERVER_EXPIRED;
					message.Send(_socket);
					return false;
				}
				else
				{
					TimeSpan ts = Server.ExpirationDate - now;
					// ts.Days truncates, so 2 days and 23 hours left is sent as "2".
					if (ts.Days < 3)
					{
						message.AddHeader(new ProtocolHeader("Days-Left", ts.Days.ToString()));
					}
				}
			}

			System.Net.IPEndPoint ep = (System.Net.IPEndPoint)_socket.RemoteEndPoint;
			System.Net.IPAddress ip = ep.Address;
			_clientAddress = ip.ToString();

			// Reverse lookup is optional. A failed lookup leaves the name null, so the numeric
			// address is used below.
			if (Server.LogReverseDNS)
			{
				string hostname = null;
				try
				{
					System.Net.IPHostEntry entry = System.Net.Dns.GetHostEntry(ip);
					hostname = entry.HostName;
				}
				catch (Exception e)
				{
					SOSLogger.ErrorFormat("{0}: Unable to resolve hostname from address: {1}. {2}", _sessionID, _clientAddress, e.Message);
					hostname = null;
				}
				_clientName = hostname;
			}

			if (String.IsNullOrEmpty(_clientName))
				_clientName = _clientAddress;

			SOSLogger.WarnFormat("{0}: Connection from: {1} ({2})", _sessionID, _clientName, _clientAddress);

			SOSLogger.InfoFormat("{0}: Preparing to send the list of databases...", _sessionID);
			String strList = "";
			String strAlias = "";
			// Each database name ends with CRLF and an extra CRLF ends the list. Databases "A" and
			// "B" give "A\r\nB\r\n\r\n", which is 8 characters.
			foreach (string strDb in Server.VSSDatabases)
				strList += strDb + "\r\n";
			strList += "\r\n";
			// Aliases are joined with commas, and the header is omitted when there are none.
			foreach (string strAli in Server.Aliases)
			{
				if (strAlias.Length == 0)
					strAlias = strAli;
				else
					strAlias = strAlias + "," + strAli;
			}
			if (_crypto == null)
				message.Number = ProtocolMessage.CHALLENGE;
			else
				message.Number = ProtocolMessage.SECURE_CHALLENGE;
			message.AddHeader(new ProtocolHeader("Protocol-Version", BuildSettings.ProtocolVersion[1]));
			message.AddHeader(new ProtocolHeader("Message-ID", ServerUtil.FormatInt(_messageId++, 8, '0')));
			if (strAlias.Length > 0)
				message.AddHeader(new ProtocolHeader("Database Aliases", strAlias));

			// In secure mode the body is the random challenge followed by the list, so its length
			// is the list length plus the key length.
			Int32 length = strList.Length;
			if (_crypto != null)
				length += _nDefaultKeyLen;

			message.AddHeader(new ProtocolHeader("Content-Length", length.ToString()));
			if (_crypto != null)
				message.AddHeader(new ProtocolHeader("Key Length", _nChallengeBytes.ToString()));

			SOSLogger.InfoFormat("{0}: Sending the challenge to the client.", _sessionID);
			message.Send(_socket);
			SOSLogger.InfoFormat("{0}: Sending the challenge message body to the client.", _sessionID);

			// Build and send up a random key which the client must respond with an ecnrypted stream of the key 
			// and the server's list of vss databases.
			byte[] challengeBytes = null;
			if (_crypto == null)
				MessageBody.Send(_socket, _crypto, strList);
			else
			{
				challengeBytes = new byte[_nChallengeBytes];
				SharedUtils.GetRandomNumber(challengeBytes, _nChallengeBytes);
				// Bytes 0 to _nChallengeBytes-1 hold the challenge and the list follows. Each char
				// is cast to byte, so only its low eight bits are kept. With a 16-byte challenge
				// and the 8-character list above, the body is 24 bytes.
				byte[] combinedBytes = new byte[length];
				for (Int32 i = 0; i < _nChallengeBytes; i++)
					combinedBytes[i] = challengeBytes[i];
				for (int i = 0; i < strList.Length; i++)
					combinedBytes[i + _nDefaultKeyLen] = (byte)strList[i];

				// Pass null in to indicate the stream is not encrypted.
				MessageBody.Send(_socket, null, combinedBytes);
			}

			SOSLogger.InfoFormat("{0}: Waiting for the client's response...", _sessionID);

			// Wait until the client responds with the challenge key or if the 
			// optional name is login name paramter is sent the AES decrypted stream
			// from the clients encrypted response.
			ProtocolMessage messageIn = null;
			// Only NOOP replies count toward the limit of 90. A null parse result is retried for
			// as long as the socket stays connected.
			Int32 commTimeout = 0;
			do
			{
				messageIn = ProtocolMessage.ParseStream(_socket, _sessionID, null);
				if (messageIn != null && messageIn.Number == ProtocolMessage.NOOP)
				{
					messageIn = null;
					commTimeout++;
				}
			}
			while (messageIn == null && commTimeout < 90 && _socket != null && _socket.Connected);

			if (messageIn == null)
			{
				if (_socket != null && _socket.Connected)
				{
					message.Number = ProtocolMessage.AUTHENTICATION_FAILED;
					message.Send(_socket);
				}
				return false;
			}

			SOSLogger.InfoFormat("{0}: Reviewing the client's response...", _sessionID);

			// Clear the outgoing message, we're going to re-use it
			message = new ProtocolMessage(null);
			message.AddHeader(new ProtocolHeader("Message-ID", ServerUtil.FormatInt(_messageId++, 8, '0')));
			// The first real reply must be LOGIN. Anything else gets AUTHENTICATION_FAILED and
			// ends the session.
			if (messageIn.Number != ProtocolMessage.LOGIN)
			{
				message.Number = ProtocolMessage.AUTHENTICATION_FAILED;
				message.Send(_socket);
				return false;
			}
			else
			{
				String messageID = messageIn.GetHeaderValue("Message-ID");
				String keyLength = messageIn.GetHeaderValue("Key Length");
				if (keyLength != null)
				{
					SOSLogger.DebugFormat("{0}: Authorized() has non-null key length", _sessionID);
					// This parse and the key-size check run outside the try below, so a failure
					// here reaches Run's handler and closes the connection without a reply. The
					// challenge length is not changed, only the session key length.
					_nDefaultKeyLen = Int32.Parse(keyLength);
					if (_nDefaultKeyLen != Crypto.AES_KEY_SIZE && _nDefaultKeyLen != Crypto.DES_KEY_SIZE)
						throw new ServerException(ProtocolMessage.MISSING_HEADER);
					else
						_crypto.KeyLength = _nDefaultKeyLen;
				}
				if (messageID != null)
				{
					SOSLogger.DebugFormat("{0}: Authorized() has non-null message ID", _sessionID);
					message.AddHeader(new ProtocolHeader("Response-To", messageID));
				}
				String szCCookie = messageIn.GetHeaderValue("Client-Cookie");
				if (szCCookie != null)
				{
					SOSLogger.DebugFormat("{0}: Authorized() has client cookie: {1}", _sessionID, szCCookie);
					message.AddHeader(new ProtocolHeader("Client-Cookie", szCCookie));
				}
				// Without crypto, the plain LOGIN message already carries the credentials, and no
				// challenge bytes need checking.
				if (_crypto == null)
				{
					SOSLogger.InfoFormat("{0}: Process the client's non-crypto login request.", _sessionID);
					// This is a non-secure login request, so hop into the Login method.
					return Login(messageIn, message, null);
				}
				else
				{
					try
					{
						SOSLogger.InfoFormat("{0}: Process the client's crypto login request.", _sessionID);
						// Try to load the specified setting for username and ultimately the AES key that is persisted 
						// in the configuration file sourse safe \etc directory 
						string StrUsr = messageIn.GetHeaderValue("Username");
						if (StrUsr == null)
						{
							throw new ServerException(ProtocolMessage.MISSING_HEADER);
						}

						SOSLogger.DebugFormat("{0}: Authorized() user name is: {1}", _sessionID, StrUsr);

						Int32 ret = _crypto.LoadUserKey(StrUsr);
						// A nonzero result from LoadUserKey becomes the reply number through the
						// ServerException catch below.
						if (ret != 0)
								throw new ServerException(ret);

						// Validate the users aes key with the response to the challenge string from the encrypted response passed in during the login parse
						ProtocolMessage response = ProtocolMessage.ParseStream(_socket, _sessionID, _crypto);
						if (response == null || response.Number != ProtocolMessage.LOGIN)
						{
							message.Number = ProtocolMessage.AUTHENTICATION_FAILED;
							message.Send(_socket);
							return false;
						}
						// put the username back in as a header for other methods to use.
						response.AddHeader(new ProtocolHeader("Username", StrUsr));
						return Login(response, message, challengeBytes);
					}
					catch (Exception errAuth)
					{
						if (errAuth is ServerException)
						{
							SOSLogger.ErrorFormat("{0}: Server Error - {1} ", _sessionID, ((ServerException)errAuth).Id);
							// The ServerException's Id is sent as the reply number. Any other
							// exception is reported as SERVER_ERROR.
							message.Number = ((ServerException)errAuth).Id;
						}
						else
						{
							if (errAuth.Message != null)
							{
								SOSLogger.ErrorFormat("{0}: Server Error - {1}", _sessionID, errAuth.Message);
							}
							else
							{
								SOSLogger.ErrorFormat("{0}: Error authorizing client.", _sessionID);
							}

							message.Number = ServerException.SERVER_ERROR;
						}

						message.Send(_socket);
						return false;
					}
				}
			}
		}

		private bool Login(ProtocolMessage messageIn, ProtocolMessage messageOut, byte[] challengeBytes)
		{
			SOSLogger.DebugFormat("{0}: Enter Login()", _sessionID);
			// Compression affects only the error body built in the catch below.
			bool useCompression = messageIn.GetHeaderValue("Use-Compression") != null;
			if (useCompression)
				SOSLogger.DebugFormat("{0}: Login() Use compression", _sessionID);

			// Definately a login request, go ahead and check what version the client is
			try
			{
				_strDatabase = messageIn.GetHeaderValue("Database");
				SOSLogger.DebugFormat("{0}: Login() Database {1}", _sessionID, _strDatabase);
				_username = messageIn.GetHeaderValue("Username");
				SOSLogger.DebugFormat("{0}: Login() Username {1}", _sessionID, _username);
				String passwordEncoded = messageIn.GetHeaderValue("Encoded-Password");
				// Encoded-Password takes precedence and is decoded with Rot47. Otherwise the plain
				// Password header is used.
				if (passwordEncoded != null)
					_password = ServerUtil.Rot47(passwordEncoded);
				else
					_password = messageIn.GetHeaderValue("Password");
				SOSLogger.WarnFormat("{0}: User '{1}' requesting to login to database '{2}'", _sessionID, _username, _strDatabase);
				if (_strDatabase == null || _username == null || _password == null)
					throw new ServerException(ProtocolMessage.MISSING_HEADER);

				String stringVersion = messageIn.GetHeaderValue("Protocol-Version");
				SOSLogger.WarnFormat("{0}: Client is speaking protocol version {1}{2}", _sessionID, stringVersion, Environment.NewLine);
				if (stringVersion == null)
					throw new ServerException(ProtocolMessage.INVALID_PROTOCOL_VERSION);

				// Only the first character is parsed as the major version, so "5.1" gives 5 and
				// "10.0" gives 1. A non-digit first character throws FormatException, which the
				// catch reports as INVALID_PROTOCOL_VERSION.
				Int32 majorVersion = Int32.Parse(stringVersion.Substring(0, 1));
				Boolean isOk = false;

				foreach (String acceptedVersion in BuildSettings.ProtocolVersion)
				{
					Int32 acceptedMajor = Int32.Parse(acceptedVersion.Substring(0, 1));
					if (majorVersion == acceptedMajor)
					{
						isOk = true;
						_bIsClient_50 = acceptedMajor == 5 ? true : false;
						break;
					}
				}

				if (!isOk)
					throw new ServerException(ProtocolMessage.INVALID_PROTOCOL_VERSION);

				// Determine whether the user has access to use the service.
				if (!Server.ValidUser(_username))
					throw new ServerException(ServerException.USER_LOCKED_OUT);

				// Client has sent back the challenge, if this is a secure connection
				// we can decode it now and compare it, and if they match make the
				// session key the client passed back to us.
				if (_crypto != null)
				{
					SOSLogger.InfoFormat("{0}: Attempting to login WITH crypto.", _sessionID);
					long length = 0;
					byte[] combinedBytes = null;
					int i = 0;
					string strLength = null;
					byte[] sessionKey = null;
					try
					{
						strLength = messageIn.GetHeaderValue("Content-Length");
						if (strLength == null)
							throw new ServerException(ProtocolMessage.MISSING_HEADER);
						SOSLogger.DebugFormat("{0}: Login() Content length is {1}", _sessionID, strLength);
						length = long.Parse(strLength);
						// The body is read and decrypted with the user's key loaded in Authorized.
						combinedBytes = MessageBody.Receive(_socket, _sessionID, length, _crypto);

						// Compare both arrays to make sure the encryption worked ok
						SOSLogger.InfoFormat("{0}: Verify the challenge string.", _sessionID);
						// The first _nChallengeBytes decrypted bytes must equal the random
						// challenge sent earlier. Any mismatch rejects the login with
						// BAD_CHALLENGE.
						for (i = 0; i < _nChallengeBytes; i++)
						{
							if (challengeBytes[i] != combinedBytes[i])
							{
								throw new ServerException(ServerException.BAD_CHALLENGE);
							}
						}

						SOSLogger.InfoFormat("{0}: Get the session key.", _sessionID);
						// Build the Key and set the security
						sessionKey = new byte[_nDefaultKeyLen];
						// The session key follows the challenge. With a 16-byte challenge and a
						// 32-byte key, body bytes 0-15 are compared and bytes 16-47 become the
						// key.
						for (i = 0; i < _nDefaultKeyLen; i++)
							sessionKey[i] = combinedBytes[i + _nChallengeBytes];

						// From here on _crypto uses the session key, which GetMessage then uses
						// for every later message.
						_crypto.SetKey(sessionKey, _nDefaultKeyLen);
					}
					catch (Exception Genericerr)
					{
						SOSLogger.ErrorFormat("{0}: Exception during Login(): {1}", _sessionID, Genericerr.Message);
						throw;
					}
				}

				_database = Server.CreateVSSDatabase();
				SOSLogger.InfoFormat("{0}: Open the database.", _sessionID);
				// Open failures surface as COMExceptions and are mapped in the catch below by
				// their HRESULT suffix.
				_database.Open(_strDatabase, _username, _password);
				SOSLogger.WarnFormat("{0}: '{1}' connected to database {2}", _sessionID, _username, _strDatabase);

				if (ReadSrcsafeIni(_strDatabase, _hdIni))
				{
					String value;
					if (_hdIni.TryGetValue("multiple_checkouts", out value))
					{
						// Case-insensitive, so "Yes" and "YES" both enable multiple checkouts. Any
						// other value disables them.
						_database.MultipleCheckouts = string.Compare(value, "yes", true) == 0;
					}

					if (_hdIni.TryGetValue("keyword_masks", out value))
					{
						// Any non-empty keyword_masks value turns keyword masks on.
						_database.KeywordMasks = (value.Length > 0);
					}

				}

				try
				{
					// A failure reading this property is only logged and does not stop the login.
					Server.RightsEnabled = _database.ProjectRightsEnabled;
				}
				catch (Exception e1)
				{
					SOSLogger.ErrorFormat("{0}: Exception during Login while checking ProjectRightsEnabled: {1}", _sessionID, e1.Message);
				}

				// This is a preview implemenmations of project rights. No need to check resulkts from Server.RightsEnabled property.
				Server.RightsEnabled = false;

				// Create a temp dir based in the user name and setup some string variables
				_userTempDir = ServerUtil.MakeTempDir(Server.TempPath, _username + System.Guid.NewGuid().ToString(), "\\");
				if (_userTempDir == null)
					throw new ServerException(ServerException.SERVER_ERROR);
				messageOut.Number = ProtocolMessage.SUCCESS;
				messageOut.AddHeader(new ProtocolHeader("VSS6 Build", "yes"));
				messageOut.AddHeader(new ProtocolHeader("Support-Pin-Status", "yes"));
				// Feature headers tell the client what this server supports. Bug tracking is
				// advertised only when a URL is configured.
				if (Server.BugTrackingURL != null && Server.BugTrackingURL.Length > 0)
				{
					messageOut.AddHeader(new ProtocolHeader("Support-Bug-Tracking", "yes"));
				}
				if (_database is VSS2005Database)
				{
					messageOut.AddHeader(new ProtocolHeader("SSAPI-Version-2005", "yes"));
				}

				messageOut.AddHeader(new ProtocolHeader("Server-Version", _strServerVersion));
				messageOut.Send(_socket);
				SOSLogger.DebugFormat("{0}: Exit Login()", _sessionID);
				return true;
			}
			catch (Exception Error)
			{
				String COM_Error = "{783CD4E4-9D54-11CF-B8EE-00608CC9A71F}";

				// Only the logged text is changed, by tagging the class id with the DLL name. The
				// reply number is chosen separately below.
				if (Error.Message.Contains(COM_Error))
				{
					string newCOM_Error = COM_Error + " (ssapi.dll)";

					string log_error = Error.Message.Replace(COM_Error, newCOM_Error);

					SOSLogger.ErrorFormat("{0}: Exception during Login: {1}", _sessionID, log_error);
				}
				else
				{
					SOSLogger.ErrorFormat("{0}: Exception during Login: {1}", _sessionID, Error.Message);
				}

				byte[] body = null;

				// Determine what kind of exception happened, and pass this on
				// to the user.
				if (Error is System.FormatException)
				{
					SOSLogger.ErrorFormat("{0}: Invalid client protocol version", _sessionID);
					messageOut.Number = ProtocolMessage.INVALID_PROTOCOL_VERSION;
				}
				else if (Error is ServerException)
				{
					SOSLogger.ErrorFormat("{0}: Login Server Error - {1}", _sessionID, ((ServerException)Error).Id);
					messageOut.Number = ((ServerException)Error).Id;
				}
				else if (Error is COMException)
				{
					if (Error.Message != null)
						SOSLogger.ErrorFormat("{0}: {1}", _sessionID, Error.Message);
					else
						SOSLogger.ErrorFormat("{0}: Unknown COM Exception.", _sessionID);

					// ErrorCode is formatted in lowercase hex. A negative HRESULT prints all eight
					// digits, so EndsWith compares its last four.
					string hexCode = String.Format("{0:x}", ((COMException)Error).ErrorCode);

					// Determine which COM error
					if (hexCode.EndsWith(HRESULT_BAD_SRCSAFE_INI))
					{
						messageOut.Number = ServerException.DB_BAD_SOURCESAFE_INI;
					}
					else if (hexCode.EndsWith(HRESULT_INVALID_PASSWORD) ||
							 hexCode.EndsWith(HRESULT_INVALID_ACCESS_CODE))
					{
						messageOut.Number = ProtocolMessage.AUTHENTICATION_FAILED;

					}
					else if (hexCode.EndsWith(HRESULT_USER_NOT_FOUND))
					{
						// An unknown user gets SERVER_ERROR with an Error-ID header and the
						// exception text as a body. Content-Length must be added before the header
						// message is sent.
						messageOut.Number = ServerException.SERVER_ERROR;

						messageOut.AddHeader(new ProtocolHeader("Error-ID", "421"));
						body = ServerUtil.StringToByte(null, useCompression, Error.Message, messageOut);
						messageOut.AddHeader(new ProtocolHeader("Content-Length", body.Length.ToString()));
					}
					else
					{
						// No ideas what is going on
						messageOut.Number = ProtocolMessage.FAILED_DATABASE_OPEN;
					}
				}
				else
				{
					// Exceptions not handled by a branch above are all reported as a failed
					// database open.
					messageOut.Number = ProtocolMessage.FAILED_DATABASE_OPEN;
				}

				messageOut.Send(_socket);

				// The body exists only in the user-not-found case and follows the header message
				// on the socket.
				if (body != null)
				{
					MessageBody.Send(_socket, null, body);
				}

				SOSLogger.DebugFormat("{0}: Exit Login()", _sessionID);
				return false;
			}
		}

		/// <summary>
		/// This method is what the event handler calls when the client sends us
		/// a new message. It should return true if the rest of the communications
		/// with the client are ok, otherwise false.
		/// </summary>
		/// <returns>True if communication with the client is ok</returns>
		private bool GetMessage()
		{
			bool status = true;
			String messageId = null, clientCookie = null;
			ProtocolMessage messageIn = null;
			// The reply is created up front with its own Message-ID, so handlers and the catch
			// below can fill in and send the same message.
			ProtocolMessage messageOut = new ProtocolMessage(_crypto);
			messageOut.AddHeader(new ProtocolHeader("Message-ID", ServerUtil.FormatInt(_messageId++, 8, '0')));
			try
			{
				if (_socket != null)
				{
					messageIn = ProtocolMessage.ParseStream(_socket, _sessionID, _crypto);

					if (messageIn == null)
					{
						SOSLogger.DebugFormat("{0}: ParseStream created a null message!", _sessionID);
						// A null parse ends the message loop in Run.
						return false;
					}

					if (messageIn.GetHeaderValue("Use-Compression") != null)
					{
						SOSLogger.DebugFormat("{0}: GetMessage() Use compression", _sessionID);
						messageOut.Compress = true;
					}
					// Message-ID and Client-Cookie are copied back as Response-To and
					// Client-Cookie, so the client can match the reply to its request.
					messageId = messageIn.GetHeaderValue("Message-ID");
					if (messageId != null)
					{
						messageOut.AddHeader(new ProtocolHeader("Response-To", messageId));
						SOSLogger.DebugFormat("{0}: GetMessage() Response to {1}", _sessionID, messageId);
					}
					clientCookie = messageIn.GetHeaderValue("Client-Cookie");
					if (clientCookie != null)
					{
						messageOut.AddHeader(new ProtocolHeader("Client-Cookie", clientCookie));
						SOSLogger.DebugFormat("{0}: GetMessage() Client cookie is {1}", _sessionID, clientCookie);
					}
					status = ProcessMessage(messageIn, messageOut);
				}
				else
					return false;
			}
			catch (Exception e)
			{
				if (e is ServerException)
				{
					ServerException se = (ServerException)e;
					// A closed connection ends the loop without trying to send a reply.
					if (se.Id == ServerException.CONNECTION_CLOSED)
					{
						SOSLogger.ErrorFormat("{0}: Connection Closed: {1}", _sessionID, se.Message);
						return false;
					}
					else
					{
						SOSLogger.ErrorFormat("{0}: Server Error: {1}", _sessionID, se.Id);
						messageOut.Number = se.Id;
					}
				}
				else if (e is COMException)
				{
					// The HRESULT is matched by its last four hex digits, as in Login.
					String hexCode = String.Format("{0:x}", ((COMException)e).ErrorCode);
					SOSLogger.ErrorFormat("{0}: {1} ({2})", _sessionID, e.Message, hexCode);

					if (hexCode.EndsWith(HRESULT_NOT_FOUND))
					{
						messageOut.Number = ServerException.FILE_NOT_FOUND;
					}
					else if (hexCode.EndsWith(HRESULT_NOT_LOCKED))
					{
						messageOut.Number = ServerException.FILE_IS_UNLOCKED;

						// helper will need project and filename data which was orginal send by client.
						// The exception does not pass back what file or project it was referring too so we need to add the orginal project and file to the response.
						if (messageIn != null)
						{
							// A handler may already have put Project or File on the reply before
							// throwing. The request's values are copied only when missing, to
							// avoid duplicate headers.
							if (messageOut.GetHeaderValue("Project") == null)
							{
								String strProject = messageIn.GetHeaderValue("Project");
								if (strProject != null)
								{
									messageOut.AddHeader(new ProtocolHeader("Project", strProject));
								}
							}

							// And do the same for the File header
							if (messageOut.GetHeaderValue("File") == null)
							{
								String strFile = messageIn.GetHeaderValue("File");
								if (strFile != null)
								{
									messageOut.AddHeader(new ProtocolHeader("File", strFile));
								}
							}
						}
					}
					else if (hexCode.EndsWith(HRESULT_ALREADY_EXISTS))
					{
						messageOut.Number = ServerException.FILE_ALREADY_EXISTS;
					}
					else if (hexCode.EndsWith(HRESULT_INVALID_VERSION))
					{
						messageOut.Number = ProtocolMessage.INVALID_VERSION;
					}
					else if (hexCode.EndsWith(HRESULT_ALREADY_LOCKED) || hexCode.EndsWith(HRESULT_LOCKED_BY_USER))
					{
						messageOut.Number = ServerException.ALREADY_CHECKED_OUT;

						// helper will need project and filename data which was orginal send by client.
						// The exception does not pass back what file or project it was referring too so we need to add the orginal project and file to the response.
						if (messageIn != null)
						{
							if (messageOut.GetHeaderValue("Project") == null)
							{
								String strProject = messageIn.GetHeaderValue("Project");
								if (strProject != null)
								{
									messageOut.AddHeader(new ProtocolHeader("Project", strProject));
								}
							}

							// And do the same for the File header
							if (messageOut.GetHeaderValue("File") == null)
							{
								String strFile = messageIn.GetHeaderValue("File");
								if (strFile != null)
								{
									messageOut.AddHeader(new ProtocolHeader("File", strFile));
								}
							}
						}
					}
					else if (hexCode.EndsWith(HRESULT_PINNED_TO_VERSION))
					{
						messageOut.Number = ServerException.PINNED_TO_VERSION;
					}
					else
					{
						messageOut.Number = ProtocolMessage.OPERATION_FAILED;
					}
				}
				else if (e is System.ObjectDisposedException)
				{
					// A disposed socket ends the loop without a reply.
					SOSLogger.ErrorFormat("ObjectDisposed Exception {0}: {1}", _sessionID, e.Message);
					return false;
				}
				else
				{
					SOSLogger.ErrorFormat("{0}: Exception: {1}", _sessionID, e.Message);
					SOSLogger.InfoFormat("{0}: Error processing client request: {1}", _sessionID, e.StackTrace);
					// With no Message-ID read, the request is reported as unrecognized. Otherwise
					// it is reported as SERVER_ERROR.
					if (messageId == null)
						messageOut.Number = ProtocolMessage.UNRECOGNIZED_MESSAGE;
					else
						messageOut.Number = ServerException.SERVER_ERROR;
				}
				// The error reply is sent here, and whether the send worked decides if the loop
				// continues.
				status = messageOut.Send(_socket);
				// Clean up temp file if it exists.
				if (_tmpFile != null)
				{
					if (File.Exists(_tmpFile))
					{
						File.Delete(_tmpFile);
						_tmpFile = null;
					}
				}
			}
			return status;
		}

		private bool ProcessMessage(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			bool status = true;
			int messageNumber = messageIn.Number;
			SOSLogger.InfoFormat("{0}: Received message number {1}.", _sessionID, messageNumber);
			DateTime startTime = DateTime.Now;
			// Handlers send their own replies and their results are not used, so status stays true
			// for them. Only EXIT (which sends nothing) and a failed send of the
			// unrecognized-message reply end the loop here.
			switch (messageNumber)
			{
				case ProtocolMessage.CHANGE_PASSWORD:
					ChangePassword(messageIn, messageOut);
					break;

				case ProtocolMessage.NOOP:
					messageOut.Number = ProtocolMessage.SUCCESS;
					messageOut.Send(_socket);
					break;

				case ProtocolMessage.GET_FILE_LIST:
					GetFileList(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_FILE_REMOTE_INFO:
					GetFileRemoteInfo(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_FILE:
					GetFile(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_FILE_INFO:
					GetFileInfo(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_PROJECT:
					GetProject(messageIn, messageOut, false); // false - don't get - local copy
					break;

				case ProtocolMessage.CHECKOUT_PROJECT:
					GetProject(messageIn, messageOut, true); // true - get local copy
					break;

				case ProtocolMessage.LOCK_FILE:
					LockFile(messageIn, messageOut);
					break;

				case ProtocolMessage.UNLOCK_FILE:
					UnlockFile(messageIn, messageOut);
					break;

				case ProtocolMessage.CHECKIN:
					Checkin(messageIn, messageOut);
					break;

				case ProtocolMessage.EXIT:
					status = false;
					break;

				case ProtocolMessage.DOES_PROJECT_EXIST:
					DoesProjectExist(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_PROJECT_TREE:
					GetProjectTree(messageIn, messageOut);
					break;

				case ProtocolMessage.CREATE_PROJECT:
					CreateProject(messageIn, messageOut);
					break;

				case ProtocolMessage.ADD_FILE:
					AddFile(messageIn, messageOut);
					break;

				case ProtocolMessage.SHARE_FILE:
					Share(messageIn, messageOut);
					break;

				case ProtocolMessage.SHARE_PROJECT:
					ShareProject(messageIn, messageOut);
					break;

				case ProtocolMessage.BRANCH:
					Branch(messageIn, messageOut);
					break;

				case ProtocolMessage.SEARCH:
					Search(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_FILE_HISTORY:
					GetFileHistory(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_PROJECT_HISTORY:
					GetProjectHistory(messageIn, messageOut);
					break;

				case ProtocolMessage.ADD_LABEL:
					AddLabel(messageIn, messageOut);
					break;

				case ProtocolMessage.DELETE:
					Delete(messageIn, messageOut);
					break;

				case ProtocolMessage.PURGE:
					Purge(messageIn, messageOut);
					break;

				case ProtocolMessage.RECOVER:
					Recover(messageIn, messageOut);
					break;

				case ProtocolMessage.RENAME:
					Rename(messageIn, messageOut);
					break;

				case ProtocolMessage.DEPLOY:
					Deploy(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_PROPERTIES:
					GetProperties(messageIn, messageOut);
					break;

				case ProtocolMessage.PIN_FILE:
					PinFile(messageIn, messageOut);
					break;

				case ProtocolMessage.UNPIN_FILE:
					UnpinFile(messageIn, messageOut);
					break;

				case ProtocolMessage.MOVE_FILE:
					MoveFile(messageIn, messageOut);
					break;

				case ProtocolMessage.MOVE_PROJECT:
					MoveProject(messageIn, messageOut);
					break;

				case ProtocolMessage.GET_BUGS:
					GetBugs(messageIn, messageOut);
					break;

				case ProtocolMessage.UPDATE_BUGS:
					UpdateBugs(messageIn, messageOut);
					break;

				case ProtocolMessage.SET_PROPERTIES:
					SetProperties(messageIn, messageOut);
					break;

				case ProtocolMessage.META_SERVER_INFO:
					GetMetaServerInfo(messageIn, messageOut);
					break;

				default:
					messageOut.Number = ProtocolMessage.UNRECOGNIZED_MESSAGE;
					status = messageOut.Send(_socket);
					break;
			}

			// If a handler throws, the exception goes to GetMessage's catch, and both this cleanup
			// and the timing log are skipped.
			if (_database != null)
				_database.CleanupAfterProcessingMessage();

			DateTime endTime = DateTime.Now;
			TimeSpan diffTime = endTime - startTime;

			SOSLogger.WarnFormat("{0}: Message {1} took {2:F02} ms to complete.", _sessionID, ProtocolMessage.DecodeID(messageIn.Number), diffTime.TotalMilliseconds);
			return status;
		}
	}
}
