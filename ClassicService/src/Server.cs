using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

using log4net;

using Microsoft.Win32;

using SOSCommon;

namespace ClassicService
{
	/// <summary>
	/// Server that reads its configuration, validates licenses and starts the listeners.
	/// </summary>
	public class Server
	{
		public const int CURRENT_VERSION_NUMBER = 5;
	    public Server()
		{
		}

	    /// <summary>
		/// Registry key used to get the install path
		/// </summary>
		private const string _RegistryKey = "SYSTEM\\CurrentControlSet\\Services\\SosSvrSvc5";
		/// <summary>
		/// Registry key used to get the install path
		/// </summary>
		private const string _PathKey = "ImagePath";
		/// <summary>
		/// File where configuration data is stored
		/// </summary>
		private const string _PropertiesFile = "sossvr.prp";
		/// <summary>
		/// Number of bytes in a kilobyte
		/// </summary>
		private const long _kilobyte = 1024;
		/// <summary>
		/// Number of bytes in a megabyte
		/// </summary>
		private const long _megabyte = 1048576;
		/// <summary>
		/// Number of bytes in a gigabyte
		/// </summary>
		private const long _gigabyte = 1073741824;
		/// <summary>
		/// Path where the Server is executing
		/// </summary>
		private static string _Path = null;
		/// <summary>
		/// Path where temporary files are stored
		/// </summary>
		private static string _TempPath = null;
		/// <summary>
		/// Name of server
		/// </summary>
		private static string _serverName = null;
		/// <summary>
		/// IP addres of server
		/// </summary>
		private static string _ipAddress = null;
		/// <summary>
		/// Full path to ssapi.dll
		/// </summary>
		private static string _pathSSAPI = null;
		/// <summary>
		/// Version of SSAPI.dll
		/// </summary>
		private static string _versionSSAPI = null;
		/// <summary>
		///  Version of this server
		/// </summary>
		private static string _serverVersion = null;
		/// <summary>
		/// Threading model of ssapi.dll
		/// </summary>
		private static string _threadingModel = null;
		/// <summary>
		/// (Major) vers# of Visual SouceSafe
		/// </summary>
        private static int _nVSSDB_MajorVersion = 6;
		/// <summary>
		/// flag if finish enumerators in use (VSS 6 only)
		/// </summary>
        private static bool _bVSSDB_FinishEnumerators =  true;
		/// <summary>
		/// Should reverse DNS resolution be performed on clients?
		/// </summary>
		private static bool _bLogReverseDNS = true;
		/// <summary>
		/// Base URL to link to when a bug is detected.
		/// </summary>
		private static string _BugURL = null;
		/// <summary>
		/// Port to listen on, -1 indicates that ports should not be established
		/// </summary>
		private static int _UnsecurePort = -1;
		/// <summary>
		/// Port to listen on for secure connections, -1 indicates that ports should not be established
		/// </summary>
		private static int _SecurePort = -1;
		/// <summary>
		/// List of VSS Database paths
		/// </summary>
		private static ArrayList _Databases = new ArrayList();
		/// <summary>
		/// List of aliases for databases
		/// </summary>
		private static ArrayList _Aliases = new ArrayList();
		/// <summary>
		/// List of projects that may be fetched after servicing request
		/// </summary>
		private static ArrayList _WebProjects = null;
		/// <summary>
		/// Projects have rights
		/// </summary>
		private static bool _bProjectRightsEnabled = false;
		/// <summary>
		/// Number of licenses for this server
		/// </summary>
		private static int _nLicenses = 0;
		/// <summary>
		/// Expiration date from serial number used to evaluate this program
		/// </summary>
		private static DateTime _ExpirationDate = DateTime.MinValue;
		/// <summary>
		/// An arraylist of valid users, may grow if serial number has more users than there are users
		/// </summary>
		private static ArrayList _validUsers;
		/// <summary>
		/// List of serial numbers that were accepted so far (used to detect duplicates)
		/// </summary>
		private static ArrayList _GoodSerialNumbers = new ArrayList();
		/// <summary>
		/// Holds computation chars for creating demo key
		/// </summary>
		private static char[] chars = {'S', 'A', 'L', 'T', '_', 'P', 'L', 'A', 'C', 'E', 'H', 'O', 'L', 'D', 
										  'E', 'R', '_', '0', '0', '0', '0', '0'};

		/// <summary>
		/// List of listeners
		/// </summary>
		private ArrayList _listeners = new ArrayList();
		/// <summary>
		/// Default Key length for encryption if client does not specify a key length
		/// </summary>
		private int _nDefaultKeyLen = 16;
		/// <summary>
		/// A list of file extensions excluded from operations
		/// </summary>
		private static ArrayList _excludedExtensions = null;

		/// <summary>
		/// Reads properties into the class & gets things ready to go
		/// </summary>
		/// <param name="args">Any arguments sent from the app start and service control manager</param>
		/// <returns>true if service startup initialization sucessful</returns>
		public bool Startup(string[] args)
		{
			System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
			_serverVersion = asm.GetName().Version.ToString();
			// An argument of "1" takes the folder from the running assembly and skips the registry
			// lookup.
			if ((args != null) && (args.Length > 0) && (args[0] == "1"))
			{
				string fullPath = asm.Location;
				int lastInd = fullPath.LastIndexOf('\\');
				_Path = fullPath.Substring(0, lastInd + 1);
			}
			else
			{
				//
				// Find the registy key that holds this services ImagePath
				// This contains the location of the running exe file that will be used for a handful
				// of tasks during server operation, such as finding ssapi.dll and the properties file
				// If this fails, we will attempt to get it from this server's current location as a backup
				//
				try
				{
					RegistryKey rk = Registry.LocalMachine.OpenSubKey(_RegistryKey);
					_Path = (string)rk.GetValue(_PathKey);
					// ImagePath may be quoted. The quotes must go before the folder is cut at the
					// last backslash.
					if(_Path.StartsWith("\"") && _Path.EndsWith("\""))
					{
						_Path = _Path.Substring(1, _Path.Length-2);
					}
					// The trailing backslash is kept, so _Path ends with a separator.
					_Path = _Path.Substring(0, _Path.LastIndexOf('\\') + 1);
					rk.Close();
				}
				catch (Exception ex)
				{
					SOSLogger.ErrorFormat("Error trying to find application path from registry. {0}\r\n\tTrying another method. ", ex.Message);
					string fullPath = asm.Location;
					int lastInd = fullPath.LastIndexOf('\\');
					_Path = fullPath.Substring(0, lastInd + 1);
				}
			}

			// The path to the temporary folder
			_TempPath = Path.Combine(_Path, "temp");

			//
			// Get properties for this server from the configuration file
			//
			if (!ReadProperties())
			{
				return false;
			}

			if (_serverName == null)
			{
				_serverName = Dns.GetHostName();
			}

			//
			// If the user specified an ipaddress for binding, use it
			//
			IPAddress ipAddress = null;
			if (_ipAddress == null)
			{
				ipAddress = IPAddress.Any;
			}
			else
			{
				// A malformed server.ip value throws here, and Startup does not catch it.
				ipAddress = IPAddress.Parse(_ipAddress);
				SOSLogger.FatalFormat("Server will bind to user configured local address: {0}", _ipAddress);
				SOSLogger.Fatal(String.Empty);
			}

			// The secure listener is created only in non-standard builds, even when a secure port
			// is configured.
			if (!BuildSettings.BuildStandard && (_SecurePort >= 0))
			{
				Listener listener = new Listener(ipAddress, _SecurePort, true, _nDefaultKeyLen, _serverVersion);
				_listeners.Add(listener);
				listener.Start();
				SOSLogger.FatalFormat("{0} is attempting to listen for connections on secure port {1}", _serverName, _SecurePort);
			}
			if (_UnsecurePort >= 0)
			{
				Listener listener = new Listener(ipAddress, _UnsecurePort, false, 0, _serverVersion);
				_listeners.Add(listener);
				listener.Start();
				SOSLogger.FatalFormat("{0} is attempting to listen for connections on unsecure port {1}", _serverName, _UnsecurePort);
			}

			bool bListening = false;

			// Startup succeeds if at least one listener is listening. Listeners that failed stay
			// in the list.
			foreach (Listener listener in _listeners)
			{
                if (listener.Listening())
                {
                    bListening = true;
                }
            }
			if (!bListening)
			{
				SOSLogger.Fatal("The server is unable to listen on any ports. Shutting down the server.");
				return false;
			}

			//
			// Clean up any open temp folders
			//
			RemoveTempFolders();

			return true;
		}
		/// <summary>
		/// Returns the running listeners in an ArrayList
		/// </summary>
		public ArrayList Listeners
		{
			get {return _listeners;}
		}

		/// <summary>
		/// Creates a 30 day demo key 
		/// </summary>
		/// <returns>string</returns>
		private string CreateDemoKey()
		{
			DateTime thisTime = DateTime.Now;
			thisTime = thisTime.AddDays(30);
			DateTime thisDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			TimeSpan timeDiff = thisTime - thisDate;
			long exp1 = timeDiff.Ticks;
			long exp2 = exp1 / 10000;	// convert to milliseconds
			long exp3 = exp2 / 1000;	// convert to seconds
			string expstring = string.Format("{0:x}", exp3);	// convert to hex

			int xStrLen = expstring.Length;
			// More than 8 hex digits would push the version field out of place. The empty result
			// parses to an empty list, so ReadProperties then fails with the bad-serial message.
			if (xStrLen > 8)
			{
				return string.Empty;
			}

			while(xStrLen < 8)
			{
				expstring = "0" + expstring;
				xStrLen++;
			}
            // Demo key layout, which the parsing in ReadProperties reads back. The first 8
            // characters are ignored, "000a" at 8 to 11 gives 10 connections, 12 to 19 is the
            // padded hex expiry, and "0005" puts version 5 at 22 to 23. The 24 plain characters
            // are then followed by 8 hex digits of checksum.
            string start = String.Format("00000001000a{0}{1:0000}", expstring, 5);
            md5 checksum = new md5(start +
                                      chars[0] + chars[1] + chars[2] + chars[3] + chars[4] + chars[5] + chars[6] + chars[7] + 
                                      chars[8] + chars[9] + chars[10] + chars[11] + chars[12] + chars[13] + chars[14] + chars[15] +
                                      chars[16] + chars[17] + chars[18] + chars[19] + chars[20] + chars[21]);
			checksum.calc();
			string chksum = checksum.ToString();
			// These offsets and their order must match CheckSerialNumber, or a generated key would
			// fail its own check.
			string c_2 = chksum.Substring(30, 2);
			string c_3 = chksum.Substring(16, 2);
			string c_4 = chksum.Substring(2, 2);
			string c_5 = chksum.Substring(24, 2);

            return (start + c_2 + c_3 + c_4 + c_5);
		}
		/// <summary>
		/// Read the configuration file to get user supplied properties about this server
		/// </summary>
		/// <returns>true if the properties were correctly read</returns>
		public bool ReadProperties()
		{
			try 
			{
				string propfile = Path.Combine(_Path, _PropertiesFile);
				//
				// Load the Server properties file
				//
				Properties props = new Properties();
				if (!props.Load(propfile))
				{
					SOSLogger.Fatal(string.Empty);
					SOSLogger.Fatal("****************************************************");
					SOSLogger.Fatal("Error reading the properties file, \"" + (((propfile != null) && (propfile.Length > 0)) ? propfile : _PropertiesFile) + "\". Please make sure this file exists and is not corrupt. Run ServerMgr.exe to configure this file properly.");
					return false;
				}

                SOSLogger.FatalFormat("Loading SourceOffSite Server configuration from {0}", propfile);

				string strLogReverseDNS = props.GetProperty("server.logreversedns");
				if (strLogReverseDNS != null)
				{
					if ((string.Compare(strLogReverseDNS, "false", true) == 0) ||
						(string.Compare(strLogReverseDNS, "no", true) == 0) ||
						(string.Compare(strLogReverseDNS, "0") == 0))
					{
						_bLogReverseDNS = false;
					}
				}
				//
				// Get server name
				//
				_serverName = props.GetProperty("server.name");
				//
				// Get user configured IPAddress for server (null in properties file means to bind to "any" IP)
				//
				_ipAddress = props.GetProperty("server.ip");

				SOSLogger.Fatal(string.Empty);
				SOSLogger.Fatal("****************************************************");
				SOSLogger.Fatal("****************************************************");
				SOSLogger.FatalFormat("{0} {1} {2}", BuildSettings.BuildString, _serverVersion, BuildSettings.EditionString);

				SOSLogger.Fatal(string.Empty);
				SOSLogger.FatalFormat("CurrentCulture is {0}.", CultureInfo.CurrentCulture.Name);
				SOSLogger.Fatal(string.Empty);

				//
				// Get time zone information
				//
				string[] strings = GetInformation();
				foreach (string msg in strings)
				{
					SOSLogger.Fatal(msg);
				}

				//
				// Get the time a connection can be idle before timing out
				//
				string strIdle = props.GetProperty("server.idleconnections");
				int idleMinutes = 0;
				if (strIdle != null)
				{
					try 
					{
						idleMinutes = int.Parse(strIdle);
					}
					catch(Exception ex)
					{
						SOSLogger.ErrorFormat("ReadProperties() Exception: {0}", ex.Message);
					}
				}
				if (idleMinutes != 0)
				{
					// Store this value in idleMillis
					BuildSettings.IdleMillis = idleMinutes * 60000;
				}

				//
				// Get the Log4Net applied logging level
				//
				string levelString = string.Empty;
				// Checked from most to least verbose, so the lowest enabled level is reported.
				if (SOSLogger.IsDebugEnabled) 
				{ 
					levelString = "Debug"; 
				}
				else if (SOSLogger.IsInfoEnabled) 
				{ 
					levelString = "Info"; 
				}
				else if (SOSLogger.IsWarnEnabled) 
				{ 
					levelString = "Warning"; 
				}
				else if (SOSLogger.IsErrorEnabled) 
				{ 
					levelString = "Error"; 
				}
				else if (SOSLogger.IsFatalEnabled) 
				{ 
					levelString = "Fatal"; 
				}

				SOSLogger.FatalFormat("Logging at level {0}", levelString);
				SOSLogger.Fatal(string.Empty);

				//
				// Read file types to exclude
				//
				string strTypes = props.GetProperty("server.ignoretypes");
				if (strTypes != null)
				{
                    // ignoretypes parts are not trimmed. An empty part between commas is kept, but
                    // a trailing empty part is dropped.
                    int nIndex = strTypes.IndexOf(',');
					while (nIndex != -1)
					{
						string strType = strTypes.Substring(0, nIndex);
						strTypes = strTypes.Substring(nIndex + 1, strTypes.Length - (nIndex + 1));
                        if (_excludedExtensions == null)
                        {
                            _excludedExtensions = new ArrayList();
                        }
						_excludedExtensions.Add(strType);
						nIndex = strTypes.IndexOf(',');
					}
					if (strTypes.Length > 0)
					{
                        if (_excludedExtensions == null)
                        {
                            _excludedExtensions = new ArrayList();
                        }
						_excludedExtensions.Add(strTypes);
					}
				}
				if (_excludedExtensions != null)
				{
                    int nExcludedTypes = _excludedExtensions.Count;
                    string strExcludedTypes = "Excluding file extensions: ";

                    for (int i = 0; i < nExcludedTypes; ++i)
                    {
                        string strExcludedExtension = (string)_excludedExtensions[i];
                        if (i != 0)
                        {
                            strExcludedTypes += ", ";
                        }
                        strExcludedTypes += strExcludedExtension;
                    }
					SOSLogger.Fatal(strExcludedTypes);
				}

				SOSLogger.Fatal(string.Empty);

				string strSerials = props.GetProperty("server.serialnumbers");
				bool bSavePropsFile = false;

				if (string.IsNullOrEmpty(strSerials))
				{
					//
					// This is to support very old Server installations that did not specify a serial number.
					//
					strSerials = CreateDemoKey();
					bSavePropsFile = true;
				}

				//
				// Parse them into a list of strings
				//
				ArrayList serialNumbers = ParseProperty(strSerials, false);
                int nBadSerialNumbers = 0;
                int n;
                for (n = 0; n < serialNumbers.Count; ++n)
                {
					string strSerial = (string)serialNumbers[n];
					// A key is exactly 24 plain characters followed by 8 hex checksum characters.
					if (strSerial.Length != 32)
					{
						SOSLogger.FatalFormat("Incorrect format of serialnumber {0}", n + 1);
						++nBadSerialNumbers;
						continue;
					}
					string strMD5 = strSerial.Substring(24);
					string strPlain = strSerial.Substring(0, 24);
					md5 crypt = new md5(strPlain + chars[0] + chars[1] + chars[2] + chars[3] + chars[4] + chars[5] + chars[6] + chars[7] + 
											chars[8] + chars[9] + chars[10] + chars[11] + chars[12] + chars[13] + chars[14] + chars[15] +
											chars[16] + chars[17] + chars[18] + chars[19] + chars[20] + chars[21]);
					crypt.calc();
					if (!CheckSerialNumber(crypt.ToString(), strMD5))
					{
						SOSLogger.FatalFormat("Incorrect format of serialnumber {0}", strSerial);
						++nBadSerialNumbers;
						continue;
					}
					if (!CheckForDuplicates(strSerial))
					{
						SOSLogger.FatalFormat("Ignoring duplicate serialnumber {0}", strSerial);
						++nBadSerialNumbers;
						continue;
					}

					// Calculate fields in string
                    Convert.ToInt32(strPlain.Substring(0, 2), 16);
                    Convert.ToInt32(strPlain.Substring(2, 2), 16);
                    Convert.ToInt32(strPlain.Substring(4, 2), 16);
                    Convert.ToInt32(strPlain.Substring(6, 2), 16);
            		Convert.ToInt32(strPlain.Substring(20, 1), 16);
                    int nVersion = Convert.ToInt32(strPlain.Substring(22, 2), 16);
					// Keys with a version field below CURRENT_VERSION_NUMBER are counted as bad.
					if (nVersion < CURRENT_VERSION_NUMBER)
					{
						SOSLogger.FatalFormat("Ignoring old serialnumber {0}", strSerial);
						++nBadSerialNumbers;
						continue;
					}

					// Characters 12 to 19 hold the expiry as hex seconds since 1 January 1970, and
					// zero means the key never expires. The value is scaled to milliseconds here
					// and to ticks below. For example, "00000E10" is 3600 seconds, which is
					// 3,600,000 ms, 36,000,000,000 ticks and 01:00 on 1 January 1970.
					long xSecs = Convert.ToInt32(strPlain.Substring(12, 8), 16);
					xSecs *= 1000;		 
					if (xSecs != 0)
					{
                        long xTicks = xSecs * (long) 10000;	// convert milliseconds(!) to ticks
						_ExpirationDate = new DateTime(1970, 1, 1, 0, 0, 0, 0);
						_ExpirationDate = _ExpirationDate.AddTicks(xTicks);
						DateTime xCurrTime = DateTime.Now;
						if (_ExpirationDate < xCurrTime)
						{
							SOSLogger.FatalFormat("serialnumber has expired {0}", strSerial);
							// An expired key stops the whole startup, unlike the other faulty
							// keys, which are only skipped.
							return false;
						}
					}
					else
					{
						if (BuildSettings.EvalOnly) // Block non-expiring keys in evaluation builds
						{
							continue;
						}
					}
					int upper_byte =  Convert.ToInt32(strPlain.Substring(8, 2), 16);	// upper 8-bits of connection count
					int lower_byte =  Convert.ToInt32(strPlain.Substring(10, 2), 16);	// lower 8-bits of connection count
					// The count is a 16-bit value. For example, "01F4" gives (1 << 8) | 0xF4 = 256
					// + 244 = 500 connections.
					int nConnections = (upper_byte<<8) | lower_byte;

					// Counts from all accepted keys add up, but the loop stops after the first
					// accepted key that carries an expiry date.
					_nLicenses +=  nConnections;

					//
					// If we have an expiration date, move on to license code even if we have bad serial numbers
					//
					if (_ExpirationDate != DateTime.MinValue)
					{
						// n is advanced before the break so that it counts this good key as
						// processed. Without it, the check below would compare the bad count
						// against one key fewer and could reject a list whose last key was good.
						++n;
						break;
					}
				}
				// Startup fails only when every key looked at was rejected. A key skipped in an
				// evaluation build for never expiring is not counted as bad.
				if (nBadSerialNumbers == n)
				{
					SOSLogger.Fatal("Incorrect format of serialnumbers");
					SOSLogger.Fatal(string.Empty);
					return false;
				}
				SOSLogger.FatalFormat("Number of licenses configured: {0}", _nLicenses);
				SOSLogger.Fatal(string.Empty);

				_validUsers = new ArrayList(_nLicenses);
				for (int i = 0; i < _nLicenses; i++)
				{
					string strUser = props.GetProperty("server.user" + (i + 1));
					if (strUser != null)
					{
						strUser = strUser.Trim();
						if (!string.IsNullOrEmpty(strUser))
						{
							_validUsers.Add(strUser);
						}
					}
				}
				//
				// Get default encryption bit rate
				//
				string strDefaultKeyLen = props.GetProperty("server.encryptionbitrate");
				if (strDefaultKeyLen != null)
				{
					_nDefaultKeyLen = int.Parse(strDefaultKeyLen);
				}
				//
				// Get the insecure & secure port numbers.
				//
				string strUnsecurePort = props.GetProperty("server.unsecure.port");
				if (strUnsecurePort != null)
				{
					_UnsecurePort = int.Parse(strUnsecurePort);
				}

				string strSecurePort = props.GetProperty("server.secure.port");
				if (strSecurePort != null)
				{
					_SecurePort = int.Parse(strSecurePort);
				}
				// -1 on both ports means nothing could listen. When both ports are equal, only the
				// secure port is kept, to avoid binding the same port twice.
				if ((_UnsecurePort == -1) && (_SecurePort == -1))
				{
					SOSLogger.Fatal("No ports are configured. Stopping the service."); 
					return false;
				}
				else if (_UnsecurePort == _SecurePort)
				{
					SOSLogger.FatalFormat("The insecure and secure ports are the same ({0}). Using the secure port only!", _SecurePort.ToString());
					_UnsecurePort = -1;
				}
				//
				// These properties specify where to deploy files that are about to be checked out.
				// Currently, we only support ASP projects on IIS so we search the app for these project names
				//
				string strWebproject = props.GetProperty("server.web_project.1");
				string strDeploydir = props.GetProperty("server.deploy_dir.1");
				int idir = 2;

				// Pairs are read as server.web_project.N and server.deploy_dir.N from N=1 upward.
				// Reading stops at the first N where either one is missing.
				while (strWebproject != null && strDeploydir != null)
				{
					if (_WebProjects == null)
					{
						_WebProjects = new ArrayList();
					}
					WebProject webproject = new WebProject();
					webproject.Project = strWebproject;
					webproject.DeployDir = strDeploydir;
					_WebProjects.Add(webproject);
					SOSLogger.FatalFormat("{0} deploy to {1}", strWebproject, strDeploydir);
					
					strWebproject = props.GetProperty("server.web_project." + idir);
					strDeploydir = props.GetProperty("server.deploy_dir." + idir);
					idir++;
				}
				//
				// Get the databases and alias names and check their validity
				//
				ArrayList databases = ParseProperty(props.GetProperty("server.database"), false);

				const bool allow_blank_aliases = true;
				// Blank aliases are kept so that alias positions still line up with database
				// positions.
				ArrayList aliases = ParseProperty(props.GetProperty("server.aliases"), allow_blank_aliases);

				SortedList uniqueDatabases = new SortedList();

				for(int i = 0; i < databases.Count; i ++)
				{
					//
					// If there was no alias name, we'll use the database path as the alias
					//
					string alias = ((aliases != null) && (aliases.Count > i)) ? aliases[i].ToString() : string.Empty;
					string startDir = databases[i].ToString();
					// Paths of 2 characters or fewer are used as written.
					if (startDir.Length > 2)
					{
						if (startDir[0] != '\\')
						{
							/// We originally thought people (particularly international) would only type backslash ('\')
							/// characters into the serversetup utility.  The problem is that .NET treats these characters
							/// as escape sequences.  So when the serversetup utility saved the string as "c:\Documents and Settings\..."
							/// .NET converted the file content to "c:\\Documents and Settings\\...".
							/// 
							/// But at the same time developers did not want to have to know about the .NET escape sequence treatment 
							/// when they were editing the file by hand.  So if the string contained double backslash, it should be 
							/// changed back to single backslash '\'.
							
							startDir = startDir.Replace(@"\\", @"\");
						}
						else
						{

							/// But what if the value had a UNC path and the Serversetup utility was forced to save
							/// the UNC path as 4 backslashes "\\\\server\\share"?  .NET would convert this to the  string
							/// "\\\\\\\\server\\\\share", a receipe for failure.  First the 
							/// four backslashes would have to be replaced and then the double backslash would have to be 
							/// replaced by single backslash '\'.  To put it simply content of '.Net value' of
							/// "c:\\Docume~1" would be fully restored to a view c:\Docume~1.
							
							startDir = startDir.Replace(@"\\\\", @"\\");
							// Keeps the first backslash and collapses the rest. For example,
							// "\\\\srv\\share" becomes "\\srv\share" after the four-to-two step.
							string remain = startDir.Substring(1);
							startDir = String.Format(@"{0}{1}", startDir[0], remain.Replace(@"\\", @"\"));
						}

						// save correction
						databases[i] = startDir;
					}
					if ((aliases != null) && (aliases.Count > i) && (alias.Length > 0))
					{
						// SortedList.Add throws on a duplicate key, so two entries with the same
						// alias, or the same path with no alias, end in the outer catch and
						// startup fails.
						uniqueDatabases.Add(aliases[i], startDir);
					}
					else
					{
						uniqueDatabases.Add(startDir, startDir); // Uses the corrected path, which also covers UNC paths
					}
				}
				// Keys and values are taken from the same sorted list, so aliases and databases
				// stay paired but are reordered by alias.
				aliases = new ArrayList(uniqueDatabases.Keys);
				databases = new ArrayList(uniqueDatabases.Values);
				//
				// Suspend the start up a few seconds for debugging.
				//
				int nAliasLen = 0;
				if (aliases != null)
				{
					nAliasLen = aliases.Count;
				}
				int nDatabaseLen = databases.Count;

                string strPause = props.GetProperty("server.pausetostart");
                if (strPause != null &&
                    strPause.Length > 0)
                {
                    try
                    {
                        int nPause = int.Parse(strPause);
                        if (nPause > 0)
                        {
                            // The pause is given in whole seconds. Parse errors are ignored, and
                            // startup continues without a pause.
                            TimeSpan elapsePause = new TimeSpan(0, 0, 0, nPause, 0);
                            Thread.Sleep(elapsePause);
                        }
                    }
                    catch
                    {
                    }
                }

				for(int i = 0; i < nDatabaseLen; i ++)
				{
					string strdb = (string)databases[i];
					if (strdb == null)
					{ 
						strdb = string.Empty;
					}
					string strdblower = strdb.ToLower();
					//
					// Only srcsafe.ini files are accepted as database strings
					//
					if (!strdblower.EndsWith("srcsafe.ini"))
					{	
						SOSLogger.Fatal("Invalid SourceSafe Initialization file - database string = " + (((strdb != null) && (strdb.Length > 0)) ? strdb : "(empty)"));
						continue;
					}
					FileStream fs = null;
					try
					{
						//
						// Make sure we can open this file
						//
						if (!File.Exists(strdb))
						{
							SOSLogger.Fatal(strdb + " does not exist!");
							continue;
						}
						// File.Open with only a mode opens for read and write, so the ini file
						// must also be writable to pass this check.
						fs = File.Open(strdb, FileMode.Open);
						if (!fs.CanRead)
						{
							SOSLogger.Fatal("Unable to read " + strdb);
							if (fs != null)
							{
								fs.Close();
							}
							continue;
						}
					}
					catch (Exception ex)
					{
						SOSLogger.FatalFormat("Error verifying database path: {0}", ex.Message);
						continue;
					}
					finally
					{
						if (fs != null)
						{
							fs.Close();
						}
					}
					_Databases.Add(strdb);
					// Both lists come from the same SortedList, so their counts match here and
					// each database keeps its own alias.
					if (nAliasLen != nDatabaseLen)
					{
						_Aliases.Add(strdb);
					}
					else
					{
						_Aliases.Add((string)aliases[i]);
					}
				}
				if (_Databases.Count < 1)
				{
					SOSLogger.Fatal("The properties file contained invalid or no VSS databases.  You can configure VSS Databases through the SourceOffSite Server Manager.");
					return false;
				}

				//
				// Log some debug info at startup
				//
				SOSLogger.Fatal("SourceSafe Initialization file(s) located at:");
				for (int i = 0; i < _Databases.Count; i ++)
					{
					string strdb = (string)_Databases[i];
					SOSLogger.Fatal(strdb);
				}

				//
				// Get the temporary folder if it is specified
				//
				string strTempFolder = props.GetProperty("server.tempfolder");
				if (strTempFolder != null && strTempFolder.Length > 0)
				{
					SetTempFolder(strTempFolder);
				}

				//
				// Get the Bug tracking URL if it is specified
				//
				string strBugTrackingURL = props.GetProperty("server.bugtracking.url");
				if (strBugTrackingURL != null && strBugTrackingURL.Length > 0)
				{
					SetBugTrackingURL(strBugTrackingURL);
				}

				// 
				// Check whether VSS6 SSAPI is in Enum-Mode 2 (w/out finish-enumerators)
				// We assume it's only the SSA-API that is buggy, i.e. SOS does not need to be
				// aware of the Enum Mode of the SSApi
				//
                string strNoFinishEnum_SSAPI = ConfigurationSettings.AppSettings["no-fin-enum"];
                if (!string.IsNullOrEmpty(strNoFinishEnum_SSAPI) && !string.IsNullOrEmpty(_versionSSAPI))
                {
                    string[] vers = strNoFinishEnum_SSAPI.Split(';');
                    foreach (string ver in vers)
                    {
						if (!string.IsNullOrEmpty(strNoFinishEnum_SSAPI))
						{
							int k = ver.LastIndexOf("=");
							if (k > 0)
							{
								string pattern = ver.Substring(k + 1);
								if (!string.IsNullOrEmpty(pattern))
								{
									// Each ';'-separated entry has the form name=pattern, using
									// the text after the last '='. The first pattern that matches
									// the SSAPI file version clears the finish-enumerators flag.
									Regex filter = new Regex(pattern);
									if (filter.IsMatch(_versionSSAPI))
									{
										_bVSSDB_FinishEnumerators = false; 
										break; // exit loop
									}
								}
							}
						}
                    }
                }

				// 
				// Check the version of the VSS SSAPI that will be used
				//
                if (!string.IsNullOrEmpty(_versionSSAPI))
                {
                    // A version string without '.' makes Substring throw. The catch then keeps the
                    // default of 6. Parsed majors below 6 are ignored as well.
                    int i = _versionSSAPI.IndexOf(".");
                    try
                    {
                        int nMajorVersion = Convert.ToInt32(_versionSSAPI.Substring(0, i));
                        if (nMajorVersion >= 6)
                        {
                            _nVSSDB_MajorVersion = nMajorVersion;
                        }
                    }
                    catch
                    {
                    }
                }

				string strVSSMsg = string.Empty;
				// Major version 7 or higher selects the VSS2005 interface here and in
				// CreateVSSDatabase.
				if (_nVSSDB_MajorVersion >= 7)	// Beginning with VSS2005
				{
					strVSSMsg = "SourceOffSite Server will be using the Visual SourceSafe 2005 Interface.";
				}
                else if (!_bVSSDB_FinishEnumerators)
                {
                    strVSSMsg = "SourceOffSite Server will be using the Visual SourceSafe 6 (non-enumeration optimized) Interface.";
                }
                else
                {
                    strVSSMsg = "SourceOffSite Server will be using the Visual SourceSafe 6 (enumeration completion) Interface.";
                }

                SOSLogger.Fatal(strVSSMsg);

				if (bSavePropsFile)
				{
					// Persists the first parsed key, which is the generated demo key, so later
					// startups read it from the file.
					props.Put("server.serialnumbers", (string)serialNumbers[0]);
					props.Save();
				}

				SOSLogger.FatalFormat("Started at {0}", DateTime.Now);

				return true;
			}
			catch (Exception ex)
			{
				SOSLogger.FatalFormat("Error reading server properties: {0}", ex.Message);
				return false;
			}
			finally
			{
				SOSLogger.Fatal("****************************************************");
				SOSLogger.Fatal("****************************************************");
				SOSLogger.Fatal(string.Empty);
			}
		}

		/// <summary>
		/// Sets the Temp folder for this server
		/// </summary>
		/// <param name="tmpFolder">The temporary folder</param>
		private static void SetTempFolder(string tmpFolder)
		{
			if (!Directory.Exists(tmpFolder))
			{
				SOSLogger.Fatal("Specified temporary folder does not exist. Trying to create.");
				try 
				{
					Directory.CreateDirectory(tmpFolder);
				}
				catch (Exception ex)
				{
					SOSLogger.FatalFormat("Unable to create temporary folder path: {0}", ex.Message);
					SOSLogger.FatalFormat("\tUsing default temporary folder: {0}", _TempPath);
					return;
				}
			}
			///
			/// Create a temporary file to check permissions on the directory
			/// 
			try
			{
				// Writing and deleting a probe file checks write permission. On failure, the
				// previous _TempPath is kept.
				string tmpfile = Path.Combine(tmpFolder, "testfile.txt");
				FileStream fstream = File.Create(tmpfile);
				fstream.Close();
				if (File.Exists(tmpfile))
				{
					File.Delete(tmpfile);
				}
			}
			catch (Exception exFile)
			{
				SOSLogger.FatalFormat("Unable to create temporary file in specified temp folder: {0}", exFile.Message);
				SOSLogger.FatalFormat("\tUsing default temporary folder: {0}", _TempPath);
				return;
			}

			_TempPath = tmpFolder;
			SOSLogger.FatalFormat("Set temp folder to: {0}", _TempPath);
		}
		/// <summary>
		/// Sets the Bug tracking URL for this server
		/// </summary>
		/// <param name="bugURL">The URL</param>
		private static void SetBugTrackingURL(string bugURL)
		{
			_BugURL = bugURL;
			SOSLogger.FatalFormat("Bug tracking URL: {0}", _BugURL);
		}

		/// <summary>
		/// Simple check that the hashed serial number matches the one MD5-ed
		/// The first 4 bytes of the hash must match 4 selected bytes of the computed checksum
		/// </summary>
		/// <param name="regs">Computed MD5 checksum of the serial number</param>
		/// <param name="hash">Hash part of the serial number</param>
		/// <returns>true if the numbers check out</returns>
		private static bool CheckSerialNumber(string regs, string hash)
		{
			// Picks four 2-character hex pairs from the computed digest at offsets 30, 16, 2 and
			// 24, in that order. They are compared with the first 8 characters of the key's hash
			// part. Comparing parsed integers makes the match case-insensitive.
			string c_2 = regs.Substring(30, 2);
			string c_3 = regs.Substring(16, 2);
			string c_4 = regs.Substring(2, 2);
			string c_5 = regs.Substring(24, 2);

			int group2, group3, group4, group5, hash2, hash3, hash4, hash5;
			group2 = Convert.ToInt32(c_2, 16);
			group3 = Convert.ToInt32(c_3, 16);
			group4 = Convert.ToInt32(c_4, 16);
			group5 = Convert.ToInt32(c_5, 16);
			hash2 = Convert.ToInt32(hash.Substring(0, 2), 16);
			hash3 = Convert.ToInt32(hash.Substring(2, 2), 16);
			hash4 = Convert.ToInt32(hash.Substring(4, 2), 16);
			hash5 = Convert.ToInt32(hash.Substring(6, 2), 16);
			// Check-sum:
			return (hash2==group2 && hash3==group3 && hash4==group4 && hash5==group5) ? true : false;
		}

		/// <summary>
		/// Checks to see if serialnumber already exists
		/// </summary>
		/// <param name="serialNumber">The serialNumber in question</param>
		/// <returns>true if the serial number is not a duplicate</returns>
		private static bool CheckForDuplicates(string serialNumber)
		{
			for(int i = 0; i < _GoodSerialNumbers.Count; i ++)
			{
				string str = (string)_GoodSerialNumbers[i];
				// The comparison is case-insensitive. The list is static, so keys accepted in an
				// earlier ReadProperties call also count as duplicates.
				if (string.Compare(str, serialNumber, true) == 0)
				{
					return false;
				}
			}
			//
			// If it doesn't exists, add this one tot he array of good ones
			//
			_GoodSerialNumbers.Add(serialNumber);
			return true;
		}
		/// <summary>
		/// Parses a line for a simple comma delimited string and return an ArrayList of those strings
		/// </summary>
		/// <param name="strProperty">The line to parse</param>
		/// <param name="bAllowBlankElt">True to allow blank elements in the array to be placed in parsed list</param>
		/// <returns>An array of strings</returns>
		private static ArrayList ParseProperty(string strProperty, bool bAllowBlankElt)
		{
			// First verify that we actually have something to work with
			if (strProperty == null)
			{
				return null;
			}
			ArrayList arrProps = new ArrayList();
			string strAdd;

			// Splits on commas and trims each part. For example, "a, ,b" gives [a, b], or [a, "",
			// b] when blanks are allowed. A null input returns null, not an empty list.
			for (int pos = strProperty.IndexOf(','); pos != -1; pos = strProperty.IndexOf(','))
			{
				string strPart = strProperty.Substring(0, pos);
				strAdd = string.Empty;
				if (strPart != null)
				{
					strAdd = strPart.Trim();
				}
				if (bAllowBlankElt || (strAdd.Length > 0))
				{
					arrProps.Add(strAdd);
				}
				strProperty = strProperty.Substring(pos + 1);
			}
			// Add the last one (which didn't have a preceding comma)
			strAdd = string.Empty;
			if (strProperty != null)
			{
				strAdd = strProperty.Trim();
			}
			if (bAllowBlankElt || (strAdd.Length > 0))
			{
				arrProps.Add(strAdd);
			}
			return arrProps;
		}
		/// <summary>
		/// Test to see if this user is valid
		/// </summary>
		/// <param name="strUsername">The username to check against server list</param>
		/// <returns>true if this user is valid</returns>
		public static bool ValidUser(string strUsername)
		{
			// Locking on the list serializes slot checks together with the properties-file rewrite
			// that follows.
			lock (_validUsers.SyncRoot)
			{
				int i;
				// If no match is found, i ends equal to the count, or at the first null entry. The
				// new user is stored as server.user{i+1}, the next free slot.
				for (i = 0; i < _validUsers.Count; i++)
				{
					string str = (string)_validUsers[i];
					if ( str == null ) break;

					if (string.Compare(strUsername, str, true) == 0)
					{
						return true;
					}
				}
				//
				// If we didn't find one but there seem to be open slots in the database, add this one
				//
				if (_validUsers.Count < _nLicenses)
				{
					try
					{
						_validUsers.Add(strUsername);
						Properties props = new Properties();
						props.Load(Path.Combine(_Path, _PropertiesFile));

						props.Put("server.user" + (i + 1), strUsername);
						props.Save();
						return true;
					}
					catch (Exception ex)
					{
						SOSLogger.FatalFormat("ValidUser exception: {0}", ex.Message);
						return false;
					}
				}
				else
				{
					return false;
				}
			}
		}
		/// <summary>
		/// Project Rights are enabled in this server
		/// </summary>
		public static bool RightsEnabled
		{
			get {return _bProjectRightsEnabled;}
			set {_bProjectRightsEnabled = value;}
		}
		/// <summary>
		/// List of web projects
		/// These are projects that need to be checked after files in them have been checked out
		/// </summary>
		public static ArrayList WebProjects
		{
			get {return _WebProjects==null?null:ArrayList.ReadOnly(_WebProjects);}
		}
		/// <summary>
		/// Array of VSS databases
		/// </summary>
		public static ArrayList VSSDatabases
		{
			get {return _Databases==null?null:ArrayList.ReadOnly(_Databases);}
		}
		/// <summary>
		/// Array of VSS database aliases
		/// </summary>
		public static ArrayList Aliases
		{
			get {return _Aliases==null?null:ArrayList.ReadOnly(_Aliases);}
		}
		/// <summary>
		/// Get the path to this running instance of the server
		/// </summary>
		public static string ExePath
		{
			get {return _Path;}
			set {_Path = value;}
		}
		/// <summary>
		/// Get the path to files in use for editing the project 
		/// </summary>
		public static string TempPath
		{
			get {return _TempPath;}
			set {_TempPath = value;}
		}
		/// <summary>
		/// Bugtracking URL
		/// </summary>
		public static string BugTrackingURL
		{
			get {return _BugURL;}
			set {_BugURL = value;}
		}
		/// <summary>
		/// Property that signals whether a reverse DNS lookup is needed for the client's name
		/// </summary>
		public static bool LogReverseDNS
		{
			get {return _bLogReverseDNS;}
		}
		/// <summary>
		/// Number of licenses for this server
		/// </summary>
		public static int LicenseCount
		{
			get {return _nLicenses;}
		}
		/// <summary>
		/// Properties that specifies this server's expiration date
		/// </summary>
		public static DateTime ExpirationDate
        {
            get {return _ExpirationDate;}
        }
		/// <summary>
		/// An array of extensions to be excluded from SOS operations
		/// </summary>
		public static ArrayList ExcludedExtensions
		{
			get {return _excludedExtensions==null?null:ArrayList.ReadOnly(_excludedExtensions);}
		}
		/// <summary>
		/// Gets information about the server's operating system, memory, timezone and ssapi.dll
		/// </summary>
		/// <returns>An array of strings of information about the server</returns>
		public static string[] GetInformation()
		{
			string tabstring = @"    ";
			ArrayList arrResult = new ArrayList();

			string machine = @"localhost";

			ManagementObjectSearcher searcher;
			ManagementObjectCollection mcoll;
			ObjectQuery oq;
			ConnectionOptions conopt = new ConnectionOptions();
			ManagementScope scope = new ManagementScope(@"\\" + machine + @"\root\cimv2", conopt);
				
			arrResult.Add("Server Information");
				
			try 
			{
				oq = new ObjectQuery("SELECT Caption, Version, ServicePackMajorVersion, ServicePackMinorVersion, Locale, OSLanguage FROM Win32_OperatingSystem");
				searcher = new ManagementObjectSearcher(scope, oq);
				mcoll = searcher.Get();
				foreach (ManagementObject mobj in mcoll)
				{
					arrResult.Add(tabstring+"Operating System: "+mobj["Caption"]);
					arrResult.Add(tabstring+"Service Pack: "+mobj["ServicePackMajorVersion"]+"."+mobj["ServicePackMinorVersion"]);
					arrResult.Add(tabstring+"OS Version: "+mobj["Version"]);
					arrResult.Add(tabstring+"Locale: Ox"+mobj["Locale"]);
					arrResult.Add(tabstring+"OSLanguage: "+mobj["OSLanguage"]);
				}
			}
			catch 
			{
				arrResult.Add(tabstring+"No Operating System information is avaiable");
			}
			try 
			{
				oq = new ObjectQuery("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
				searcher = new ManagementObjectSearcher(scope, oq);
				mcoll = searcher.Get();
				foreach (ManagementObject mobj in mcoll)
				{
					arrResult.Add(tabstring+"Total Physical Memory: "+GetPrettySize(long.Parse(mobj["TotalPhysicalMemory"].ToString())));
				}
			}
			catch 
			{
				arrResult.Add(tabstring+"No Computer System information is available");
			}
			try
			{
				oq = new ObjectQuery("SELECT Caption FROM Win32_timezone");
				searcher = new ManagementObjectSearcher(scope, oq);
				mcoll = searcher.Get();
				foreach (ManagementObject mobj in mcoll)
				{
					arrResult.Add(tabstring+"Time Zone: "+mobj["Caption"]);
				}
			}
			catch 
			{
				arrResult.Add(tabstring+"Timezone:  Unknown");
			}

			arrResult.Add(string.Empty);
			arrResult.Add("SSAPI.dll Information:");
			RegistryKey rk = null;
			try
			{
				// The default value of InprocServer32 is the DLL path. A missing key leaves the
				// SSAPI version unset, so the VSS 6 defaults stay in force.
				rk = Registry.ClassesRoot.OpenSubKey(@"CLSID\{783CD4E4-9D54-11CF-B8EE-00608CC9A71F}\InprocServer32");
				if (rk != null)
				{
					bool bGoodRegistration = false;
					_pathSSAPI = (string)rk.GetValue(string.Empty);
					if (!string.IsNullOrEmpty(_pathSSAPI) && File.Exists(_pathSSAPI))
					{
						bGoodRegistration = true;
						FileVersionInfo fv = FileVersionInfo.GetVersionInfo(_pathSSAPI);
						_versionSSAPI = fv.FileVersion;
						arrResult.Add(string.Format("{0}Version: {1} ({2})", tabstring, _pathSSAPI, _versionSSAPI));
						_threadingModel = (string)rk.GetValue("ThreadingModel");
						if (string.IsNullOrEmpty(_threadingModel))
						{
							_threadingModel = "(Not Found)";
						}
						arrResult.Add(string.Format("{0}Threading Model: {1}", tabstring, _threadingModel));
					}
					//
					// Warn if the registered library could not be found
					//
					if (!bGoodRegistration)
					{
						arrResult.Add("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
						arrResult.Add("!!                                WARNING                                            !!");
						arrResult.Add("!!                                                                                   !!");
						arrResult.Add("!! SourceOffSite could not retrieve the registerd library components for ssapi.dll.  !!");
						arrResult.Add("!! This should normally found at :                                                   !!");
						arrResult.Add("!! HKEY_LOCAL_MACHINE\\CLSID\\{783CD4E4-9D54-11CF-B8EE-00608CC9A71F}\\InprocServer32.!!");
						arrResult.Add("!! You may need to install Visual SourceSafe or re-register ssapi.dll.               !!");
						arrResult.Add("!!                                                                                   !!");
						arrResult.Add("!!                                WARNING                                            !!");
						arrResult.Add("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
					}
					//
					// Close the registry key.
					//
					rk.Close();
					rk = null;
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				if (rk != null)
				{
					rk.Close();
				}
			}
			arrResult.Add(string.Empty);
			return ConvertToStringArray(arrResult);
		}
		/// <summary>
		/// Pretty print the size from string to a string
		/// </summary>
		/// <param name="size">The size in bytes</param>
		/// <returns>A string with file size representation</returns>
		public static string GetPrettySize(long size)
		{
			// The thresholds are strictly greater-than. For example, exactly 1024 prints "1024
			// bytes", and 1536 prints "2 KB" after rounding.
			if (size > _gigabyte)
			{
				double gb = (double)size / _gigabyte;
				return gb.ToString("#.## GB");
			}
			else if (size > _megabyte)
			{
				double mb = (double)size / _megabyte;
				return mb.ToString("#.## MB");
			}
			else if (size > _kilobyte)
			{
				return ((double)size / _kilobyte).ToString("# KB");
			}
			else if (size == 1)
			{
				return "1 byte";
			}
			else if (size == 0)
			{
				return "0 bytes";
			}
			else
			{
				return size.ToString("# bytes");
			}
		}

		/// <summary>
		/// Creates the SourceSafe interface for the client
		/// </summary>
		/// <returns>A IVSStoSOSDatabase interface pointer that may be VSS6 or VSS2005 interface</returns>
		public static IVSStoSOSDatabase CreateVSSDatabase()
		{
			IVSStoSOSDatabase db = null;
            if (_nVSSDB_MajorVersion >= 7)
            {
                db = new VSS2005Database();
            }
            else if (_bVSSDB_FinishEnumerators)
            {
                db = new VSS6FinEnumDatabase();
            }
            else
            {
                db = new VSS6Database();
            }
			if (db == null)
			{
				SOSLogger.Fatal("An error occurred creating the Visual SourceSafe Database interface.");
			}
			return db;
		}

		/// <summary>
		/// Small utility function to convert an ArrayList to a string array
		/// </summary>
		/// <param name="list">The arraylist to convert</param>
		/// <returns>A string array</returns>
		private static string[] ConvertToStringArray(ArrayList list)
		{
			string[] a = new string[list.Count];
			int i = 0;
			foreach(string str in list)
			{
				a[i] = str;
				i++;
			}
			return a;
		}
		/// <summary>
		/// Remove dead temporary folders from the _TempPath TempPath if they exist
		/// </summary>		
		public void RemoveTempFolders()
		{
			//
			// There are no temp folders created, so get out
			//
			if (!Directory.Exists(Server.TempPath))
			{
				return;
			}
			//
			// Remove all the things in this path
			//
			string[] tmpFolders = Directory.GetDirectories(Server.TempPath);
			foreach (string folder in tmpFolders)
			{
				try 
				{
					string[] strFiles = Directory.GetFileSystemEntries(folder);
					foreach (string strFile in strFiles)
					{
						// Resets attributes, clearing read-only, so that Directory.Delete does not
						// fail on those entries. Only the folder's direct entries are reset.
						File.SetAttributes(strFile, FileAttributes.Archive);
					}
					Directory.Delete(folder, true);
					SOSLogger.WarnFormat("Removing user temp directory: {0}", folder);
				}
				catch(Exception ex)
				{
					SOSLogger.ErrorFormat("Unable to remove unused temporary folder {0}", folder);
					SOSLogger.ErrorFormat("\tException: {0}", ex.Message);
				}
			}
		}
        /// <summary>
        /// Method to stop the server (probably because of a startup error)
        /// </summary>
		public void StopService()
		{
			//
			// Pause before trying...
			//
			TimeSpan ts = new TimeSpan(0, 0, 0, 2, 0);
			Thread.Sleep(ts);
			ServiceController c = new ServiceController(ClassicService.MyDisplayName);
			if (c != null)
			{
				try 
				{
					SOSLogger.FatalFormat("Stopping the service {0}. Failed to start successfully.", ClassicService.MyDisplayName);
					int nCount = 0;
					// Waits up to five more 2-second periods while the service is still starting,
					// because a service in StartPending may not accept Stop.
					while ((c.Status == System.ServiceProcess.ServiceControllerStatus.StartPending) &&
					       (nCount++ < 5))
					{
						Thread.Sleep(ts);
					}
					c.Stop();
				}
				catch
				{
					SOSLogger.Fatal("Error stopping service.");
				}
				finally
				{
					c.Close();
				}
			}
		}
	}
}
