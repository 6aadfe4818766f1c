/*
 * Handles project and file requests on one client session. Each handler reads headers from
 * messageIn, opens disposable items through _database and releases them in finally blocks. It then
 * fills messageOut with a result number and headers, sends it on _socket, and, where there is
 * content, sends a body through MessageBody with _crypto. Most failures are reported by throwing
 * ServerException with a protocol code, not by sending a reply here. Share and ShareProject finish
 * by sending file content through GetFile and SendFile, and temporary copies under _userTempDir
 * are deleted once sent or added.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Collections.Specialized;
using ICSharpCode.SharpZipLib.Zip;

namespace ClassicService
{
	public partial class Client
	{
		/// <summary>
		/// Aborts the session thread only while it is still alive; Abort raises a
		/// ThreadAbortException inside that thread, so its own finally blocks still run.
		/// </summary>
		public void Stop()
		{
			if(_clientThread.IsAlive) _clientThread.Abort();
		}

		private static bool IsPathInsideFolder(string folder, string path)
		{
			string	baseDir		= Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
			if(!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseDir	+= Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Opens the project only to test that it exists and disposes it at once. On success the
		/// reply is SUCCESS with the Project header echoed; an unknown path throws
		/// NO_SUCH_FILE_OR_PROJECT before any reply is sent.
		/// </summary>
		private void DoesProjectExist(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter DoesProjectExist()", _sessionID);
			// Null messages return quietly without sending anything, the same guard used by every
			// request handler here.
			if(messageIn == null || messageOut == null) return;

			string	strProject		= messageIn.GetHeaderValue("Project");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			SOSLogger.InfoFormat("{0}: DoesProjectExist project: {1}", _sessionID, strProject);
			IVSStoSOSItem vssItem	= null;
			try
			{
				vssItem				= _database.GetCurrentVSSItem(strProject);
				if(vssItem != null)
				{
					messageOut.Number	= ProtocolMessage.SUCCESS;
				}
				else
				{
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
				}
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
			}

			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit DoesProjectExist(): {1}", _sessionID, strProject);
		}

		/// <summary>
		/// Replies PROJECT_TREE with a body holding the text from GetProjectList. The header goes
		/// first with the encoded byte count in Content-Length, then the body.
		/// </summary>
		private void GetProjectTree(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter GetProjectTree()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string strResult	= null;

			string	strProject	= messageIn.GetHeaderValue("Project");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			SOSLogger.InfoFormat("{0}: GetProjectTree project: {1}", _sessionID, strProject);
			IVSStoSOSItem vssItem		= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(strProject);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
                // _syncGetProjTree is static, so this lock allows only one GetProjectList call at
                // a time across all Client instances; it is held only around that call.
                lock (_syncGetProjTree)
                {
                    strResult = vssItem.GetProjectList();
                }
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
			}

			messageOut.Number	= ProtocolMessage.PROJECT_TREE;
			bool	bUseCompression	= (messageIn.GetHeaderValue("Use-Compression") != null);
			if(bUseCompression)
			{
				SOSLogger.DebugFormat("{0}: GetProjectTree() Use compression", _sessionID);
			}
            // Content-Length must be the size of the bytes that StringToByte returns, which may be
            // compressed, not the length of strResult.
            byte[] returnData = ServerUtil.StringToByte(_crypto, bUseCompression, strResult, messageOut);
			messageOut.AddHeader( new ProtocolHeader("Content-Length", returnData.Length.ToString()) );
			messageOut.Send(_socket);
			MessageBody.Send(_socket, _crypto, returnData);

			SOSLogger.DebugFormat("{0}: Exit GetProjectTree(): {1}", _sessionID, strProject);
		}

        /// <summary>
        /// Builds one record of CRLF-ended lines per file item in the project. Each record holds
        /// name, version number, pinned version or -1, date (empty when dates are ignored),
        /// checkout user and checkout project, then optional comment, checksum and link-count lines
        /// in that order. Errors while reading one item's version or checkout are logged and the
        /// loop goes on, but any such error fails the whole request with OPERATION_FAILED, so no
        /// list with gaps is sent.
        /// </summary>
        private void GetFileList(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			if(messageIn == null || messageOut == null) 
			{
				SOSLogger.DebugFormat("{0}: GetFileList() messageIn and messageOut were null.  Nothing to do.", _sessionID);
				return;
			}

			// time1 is the start time for the elapsed-time log and the initial value of dtFile.
			DateTime	time1	= DateTime.Now;
			TimeSpan	ts;

			SOSLogger.DebugFormat("{0}: Enter GetFileList()", _sessionID);
			string	strProject	= messageIn.GetHeaderValue("Project");
			if(strProject == null)
			{
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			}
			SOSLogger.DebugFormat("{0}: GetFileList() project: {1}", _sessionID, strProject);

			bool	bIgnoreDates	= (messageIn.GetHeaderValue("Ignore-Remote-Dates") != null);
			SOSLogger.DebugFormat("{0}: GetFileList() Ignore remote dates = {1}", _sessionID, bIgnoreDates);

			// Sessions with _bIsClient_50 set always get the comment line; other clients get it
			// only when they send Locked-Comment. The client needs this to know how many lines
			// each record has.
			bool	bGetsComment	= _bIsClient_50;
			if(!bGetsComment && messageIn.GetHeaderValue("Locked-Comment") != null)
			{
				bGetsComment	= true;
				SOSLogger.DebugFormat("{0}: GetFileList() Locked comment", _sessionID);
			}

			// The read right is tested only when rights are enabled, and before the project is
			// opened.
			if(Server.RightsEnabled && ((GetProjectRights(strProject) & VSStoSOSRights.VSSRIGHTS_READ) == 0))
			{
				throw new ServerException(ProtocolMessage.BAD_PERMISSIONS, strProject);
			}

			bool	bSendChecksums	= (messageIn.GetHeaderValue("Send-Checksum") != null);
			SOSLogger.DebugFormat("{0}: GetFileList() send checksums = {1}", _sessionID, bSendChecksums);

			bool	bErrorOccurred	= false;
			StringBuilder	strBuilder	= new StringBuilder();
			DateTime	dtFile;
			string		stringProject	= String.Empty;
			string		stringCheckoutUser		= String.Empty;
			string		stringComment	= String.Empty;
			string		stringVersion	= String.Empty;
			long		lngVersion;
			VSStoSOSFileStatus	nStatus;
			int			iVssVer;
			IVSStoSOSCheckout vssItemChkout	= null;
			uint		cksum			= 0;
			IVSStoSOSItem vssItem		= null;
			VSStoSOSItems	vssItems	= null;

			try
			{
				vssItem					= _database.GetCurrentVSSItem(strProject);
				if(vssItem == null)
				{
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
				}

				vssItems				= vssItem.GetItems(false, VSStoSOSItemType.VSSITEM_FILE);
				// A project with no file items skips the loop and still gets a FILE_LIST reply,
				// with an empty body.
				if(vssItems.Count > 0)
				{
					bool	bSendPinStatus		= false;
					string strSendPinStatus		= messageIn.GetHeaderValue("Send-Pin-Status");
					if(strSendPinStatus != null)
					{
						SOSLogger.DebugFormat("{0}: GetFileList() Send pin status", _sessionID);
						// Pin status depends on PreProcess4GetFileList; if that fails, the whole
						// list is refused rather than sent without pin data.
						if(!vssItem.PreProcess4GetFileList())
						{
							SOSLogger.ErrorFormat("{0}: GetFileList() PreProcess4GetFileList() failed.", _sessionID);
							throw new ServerException(ProtocolMessage.OPERATION_FAILED);
						}
						bSendPinStatus		= true;
					}

					// The EOL flags only affect the checksum, so they are read only with
					// Send-Checksum. When both markers are present, Unix wins over Mac.
					VSStoSOSFlags	flags				= VSStoSOSFlags.VSSFLAG_NONE;
					if(bSendChecksums)
					{
						if(messageIn.GetHeaderValue("Unix-EOL-Marker") != null)
						{
							SOSLogger.DebugFormat("{0}: GetFileList() UNIX EOL marker", _sessionID);
							flags	|= VSStoSOSFlags.VSSFLAG_EOLLF;
						}
						else if(messageIn.GetHeaderValue("Mac-EOL-Marker") != null)
						{
							SOSLogger.DebugFormat("{0}: GetFileList() Mac EOL marker", _sessionID);
							flags	|= VSStoSOSFlags.VSSFLAG_EOLCR;
						}
					}

					bool	bSendCheckoutProject		= (messageIn.GetHeaderValue("Send-Checkout-Project") != null);
					if(bSendCheckoutProject)
					{
						SOSLogger.DebugFormat("{0}: GetFileList() Send checkout project", _sessionID);
					}
					// This header name uses spaces, not hyphens, so the client must send exactly
					// "Send Share Info".
					bool	bSendShareInfo			= (messageIn.GetHeaderValue("Send Share Info") != null);
					if(bSendShareInfo)
					{
						SOSLogger.DebugFormat("{0}: GetFileList() Send share info", _sessionID);
					}

					// The pin history is fetched once for the project and passed to every item's
					// IsPinned.
					HybridDictionary	pinnedHistory	= vssItem.GetPinnedHistory();

					foreach(IVSStoSOSItem item in vssItems)
					{
						SOSLogger.DebugFormat("{0}: GetFileList() examining {1}.", _sessionID, item.Spec);
						strBuilder.AppendFormat("{0}{1}", item.Name, "\r\n");
						lngVersion			= item.VersionNumber;
						strBuilder.AppendFormat("{0}{1}", lngVersion, "\r\n");
						// "-1" stands for unpinned, or for pin status not requested. A file pinned
						// at version 7 gets "7" on both the version line and the pin line.
						stringVersion		= "-1";
						if(bSendPinStatus && item.IsPinned(pinnedHistory))
						{
							stringVersion	= lngVersion.ToString();
						}
						strBuilder.AppendFormat("{0}{1}", stringVersion, "\r\n");
						dtFile				= time1;
						// With dates ignored, only the CRLF is written, so every record keeps the
						// same number of lines.
						if(!bIgnoreDates)
						{
							try
							{
								item.GetVSSVersionInfo(out dtFile, out iVssVer);
							}
							catch(System.Exception exc)
							{
								bErrorOccurred	= true;
								SOSLogger.ErrorFormat("{0}: Retrieving the Version of the item {1} caused an exception.  {2}", _sessionID, item.Spec, exc.Message);
							}
							// The date line is written even after an exception, which keeps the
							// record layout intact before the request is failed.
							strBuilder.Append( ServerUtil.ConvertDate(dtFile) );
						}
						strBuilder.Append("\r\n");

						// These are reset for each item so one file's checkout data never carries
						// into the next record.
						stringProject		= String.Empty;
						stringCheckoutUser			= String.Empty;
						stringComment		= String.Empty;

						nStatus				= item.IsCheckedOut;
						// For the session's own checkout, the user is _username, and
						// GetCheckoutProjectForUser gives both the project and, through its out
						// parameter, the comment.
						if(VSStoSOSFileStatus.VSSFILE_CHECKEDOUT_ME == nStatus)
						{
							stringCheckoutUser			= _username;
							if(bSendCheckoutProject)
							{
								stringProject	= item.GetCheckoutProjectForUser(_username, strProject, out stringComment);
							}
						}
						else if(VSStoSOSFileStatus.VSSFILE_CHECKEDOUT == nStatus)
						{
							// Cleared first so the finally block below never disposes a checkout
							// left over from an earlier item.
							vssItemChkout	= null;
							try
							{
								// A record holds only one user and project, taken from the
								// checkout that GetCheckout(1) returns.
								vssItemChkout	= item.GetCheckout(1);
								if(vssItemChkout != null)
								{
									stringCheckoutUser		= vssItemChkout.Username;
									if(bSendCheckoutProject)
									{
										// Without Send-Checkout-Project the comment stays empty,
										// so a client that gets comment lines receives a blank
										// one.
										stringProject	= vssItemChkout.Project;
										stringComment	= vssItemChkout.Comment;
									}
								}
							}
							catch(System.Exception exc)
							{
								bErrorOccurred	= true;
								SOSLogger.ErrorFormat("{0}: Retrieving the Checkout Item of the item {1} caused an exception.  {2}", _sessionID, item.Spec, exc.Message);
							}
							finally
							{
								if(vssItemChkout != null) vssItemChkout.Dispose();
							}
						}

						// Writes the user line and then the project line; either may be empty, but
						// both CRLFs are always written.
						strBuilder.AppendFormat("{0}{2}{1}{2}", stringCheckoutUser, stringProject, "\r\n");
						if(bGetsComment)
						{
							// A CRLF inside the comment is replaced by a lone CR so a multi-line
							// comment fills exactly one record line. For example, "a\r\nb" becomes
							// "a\rb\r\n".
							strBuilder.AppendFormat("{0}{1}", stringComment.Replace("\r\n", "\r"), "\r\n");
						}
						if(bSendChecksums)
						{
							// The checksum is computed with the requested EOL flags, using the
							// session's temp folder.
							cksum				= item.GetEOLCheckSum(_sessionID, _userTempDir, flags);
							strBuilder.AppendFormat("{0}{1}", cksum, "\r\n");
						}
						if(bSendShareInfo)
						{
							strBuilder.AppendFormat("{0}{1}", item.GetLinkCount(), "\r\n");
						}
					}
				}
			}
			finally
			{
				if(vssItems != null) vssItems.Dispose();
				if(vssItem != null) vssItem.Dispose();
			}

			// Thrown only after all items are disposed, so a failed list never produces a
			// FILE_LIST reply.
			if(bErrorOccurred)
			{
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			}

			string	strResult			= strBuilder.ToString();
			bool	bUseCompression		= (messageIn.GetHeaderValue("Use-Compression") != null);
			if(bUseCompression)
			{
				SOSLogger.DebugFormat("{0}: GetFileList() Use compression", _sessionID);
			}
            // Encoding comes before the header fields so Content-Length reflects the possibly
            // compressed bytes.
            byte[] returnData			= ServerUtil.StringToByte(_crypto, bUseCompression, strResult, messageOut);
			messageOut.Number			= ProtocolMessage.FILE_LIST;
			messageOut.AddHeader( new ProtocolHeader("Content-Length", returnData.Length.ToString()) );
			if(bSendChecksums)
			{
				messageOut.AddHeader( new ProtocolHeader("Send-Checksum", "yes") );
			}
			// Pin-Status is always added, with an empty value, whether or not pin data was
			// requested.
			messageOut.AddHeader( new ProtocolHeader("Pin-Status", "") );
			// Send the deploy directories of the matching web projects.
			if(Server.WebProjects != null && Server.WebProjects.Count > 0)
			{
				// Collects the deploy directory of every web project whose path covers the
				// requested project, joined with ';'.
				string	deployDirs	= String.Empty;
				int		dirCnt		= 0;
				string	lowerCaseProject	= strProject.ToLower();
				int		lengthProject		= lowerCaseProject.Length;
				string	lowerCaseWebProj;
				int		lengthWebProj;
				foreach(WebProject webProject in Server.WebProjects)
				{
					lowerCaseWebProj	= webProject.Project.ToLower();
					lengthWebProj		= lowerCaseWebProj.Length;
					// A trailing '/' on the web project path is dropped so the prefix test below
					// works on whole segments.
					if(lowerCaseWebProj[lengthWebProj - 1] == '/')
					{
						lengthWebProj--;
						lowerCaseWebProj	= lowerCaseWebProj.Substring(0, lengthWebProj);
					}
					if(lowerCaseProject.StartsWith(lowerCaseWebProj))
					{
						// Matches only at a segment boundary and ignores case, because both paths
						// were lowercased. For example, "$/web" matches "$/web" and "$/Web/img"
						// but not "$/website".
						if(lengthWebProj == lengthProject || lowerCaseProject[lengthWebProj] == '/')
						{
							if(dirCnt > 0) deployDirs	+= ";";
							deployDirs	+= webProject.DeployDir;
							// The rest of the original-case project path is appended and '/'
							// turned into '\'. For example, web project "$/Web/" with deploy dir
							// "D:\site" and request "$/web/img" gives "D:\site\img". Replace runs
							// over the whole accumulated string, earlier entries included.
							if(lowerCaseProject.Length != lowerCaseWebProj.Length)
							{
								deployDirs	+= strProject.Substring(lowerCaseWebProj.Length);
								deployDirs	= deployDirs.Replace('/', '\\');
							}
							dirCnt++;
						}
					}
				}
				// Deploy-Directory is added only when at least one web project matched.
				if(dirCnt > 0)
				{
					messageOut.AddHeader( new ProtocolHeader("Deploy-Directory", deployDirs) );
				}
			}

			messageOut.Send(_socket);
			MessageBody.Send(_socket, _crypto, returnData);

			// Only the minutes, seconds and milliseconds parts of the elapsed time are logged.
			ts	= DateTime.Now - time1;
			SOSLogger.InfoFormat("{0}: GetFileList() time to execute: {1} minutes, {2} seconds, {3} milliseconds.", 
																_sessionID, ts.Minutes, ts.Seconds, ts.Milliseconds);
			SOSLogger.DebugFormat("{0}: Exit GetFileList(): {1}", _sessionID, strProject);
		}

		/// <summary>
		/// The request body lists file specs separated by tabs. The reply body has one
		/// tab-separated entry per spec, in the same order: "version|date" for a found file, "-1|"
		/// for an unknown one, and "-1" when the lookup throws.
		/// </summary>
		private void GetFileRemoteInfo(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			if(messageIn == null || messageOut == null)
			{
				SOSLogger.DebugFormat("{0}: GetFileRemoteInfo messageIn and messageOut were null.  Nothing to do.", _sessionID);
				return;
			}

			SOSLogger.DebugFormat("{0}: Enter GetFileRemoteInfo()", _sessionID);
			string	strBodySize		= messageIn.GetHeaderValue("Content-Length");
			if(strBodySize != null)
			{
				SOSLogger.DebugFormat("{0}: GetFileRemoteInfo() Body size is {1}", _sessionID, strBodySize);
			}
			else
			{
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			}

			// A Content-Length that does not parse leaves the size at 0. No body is then read, and
			// the reply is SUCCESS with Content-Length 0.
			long	lngBodySize		= 0;
			try
			{
				lngBodySize			= Int64.Parse(strBodySize); 
			}
			catch{}

			StringBuilder	strBuilder	= new StringBuilder();
			List<string>	filespecs	= new List<string>();
			byte[] recvData				= null;
			if(lngBodySize > 0)
			{
				recvData				= MessageBody.Receive(_socket, _sessionID, lngBodySize, _crypto);
			}
			int		x					= 0;
			char	c;
			// Each byte is cast straight to a char, giving code points 0-255 with no multi-byte
			// decoding. Repeated tabs produce no empty spec, so "x\t\ty" yields two specs.
			while(x < lngBodySize)
			{
				c	= (char)recvData[x++];
				if(c != 9)
				{
					strBuilder.Append(c);
				}
				else if(strBuilder.Length > 0)
				{
					filespecs.Add( strBuilder.ToString() );
					strBuilder.Length	= 0;
				}
			}
			if(strBuilder.Length > 0)
			{
				filespecs.Add( strBuilder.ToString() );
			}

			bool	bUseCompression	= (messageIn.GetHeaderValue("Use-Compression") != null);
			byte[]	returnData		= null;

			if(filespecs.Count > 0)
			{
				DateTime	timestamp;
				int			version;
				IVSStoSOSItem vssItem	= null;
				StringBuilder	sb		= new StringBuilder();
				foreach(string filespec in filespecs)
				{
					try
					{
						vssItem		= _database.GetCurrentVSSItem(filespec);
						if(vssItem != null)
						{
							vssItem.GetVSSVersionInfo(out timestamp, out version);
							sb.AppendFormat("{0}|{1}\t", version, ServerUtil.ConvertDate(timestamp));
						}
						else
						{
							sb.Append("-1|\t");
						}
					}
					catch
					{
						sb.Append("-1\t");
					}
					finally
					{
						if(vssItem != null) vssItem.Dispose();
					}
				}
				// filespecs is non-empty here, so sb holds at least one entry and Length-1 is
				// never negative.
				returnData		= ServerUtil.StringToByte(_crypto, bUseCompression, sb.ToString(0, (sb.Length-1)), messageOut);
			}
			
			messageOut.Number	= ProtocolMessage.SUCCESS;
			// With no specs, returnData stays null, so Content-Length is "0" and no body follows
			// the header.
			strBodySize			= (returnData != null) ? returnData.Length.ToString() : "0";
			messageOut.AddHeader( new ProtocolHeader("Content-Length", strBodySize) );

			messageOut.Send(_socket);
			if(strBodySize != "0")
			{
				MessageBody.Send(_socket, _crypto, returnData);
			}

			SOSLogger.DebugFormat("{0}: Exit GetFileRemoteInfo()", _sessionID);
		}

		/// <summary>
		/// Receives an uploaded file into a temp file named after the File header, decompresses it
		/// when Use-Compression is set, and rejects excluded extensions. The file is then added to
		/// the project, and the reply is FILE_ADDED with checkout and date headers, or
		/// ALREADY_EXISTS. With keyword masks on and a working folder, the temp file's checksum is
		/// compared before and after Add; if Add changed it, the changed content is sent back as
		/// the reply body. The temp file is deleted on every path.
		/// </summary>
		private void AddFile(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter AddFile()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	sContentLength		= messageIn.GetHeaderValue("Content-Length");
			if(sContentLength != null)
			{
				SOSLogger.DebugFormat("{0}: AddFile() Content Length is {1}", _sessionID, sContentLength);
			}
			else
			{
				SOSLogger.DebugFormat("{0}: AddFile() Content Length is null", _sessionID);
			}

			bool	bIgnoreDates		= messageIn.GetHeaderValue("Ignore-Remote-Dates") != null;
			if(bIgnoreDates)
			{
				SOSLogger.DebugFormat("{0}: AddFile() Ignore remote dates", _sessionID);
			}
			bool	bNoWorkingFolder	= messageIn.GetHeaderValue("No-Working-Folder") != null;
			if(bNoWorkingFolder)
			{
				SOSLogger.DebugFormat("{0}: AddFile() No working folder", _sessionID);
			}

			// Unlike GetFileRemoteInfo, a bad Content-Length value makes Int64.Parse throw instead
			// of being treated as zero.
			if(sContentLength == null)
			{
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			}

			long	lngContentLength	= Int64.Parse(sContentLength);
			bool	bUseTmpFile			= false;
			string	fileName			= messageIn.GetHeaderValue("File");
			if(String.IsNullOrEmpty(fileName))
			{
				bUseTmpFile				= true;
				fileName				= "TmpFile";
			}
			else
			{
				SOSLogger.DebugFormat("{0}: AddFile() File name is {1}", _sessionID, fileName);
			}
			string  fileNameTemp		= Path.Combine(_userTempDir, fileName);
			// A name holding ".." or a rooted path that resolves outside _userTempDir is refused
			// before anything is written; Path.Combine returns a rooted second argument unchanged.
			if(!IsPathInsideFolder(_userTempDir, fileNameTemp))
			{
				throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			}
			// With compression, the wire data goes to "<name>.gz" and the decompressed file to
			// "<name>"; without it, both names are the same file.
			string	decompressFileName	= fileNameTemp;
			bool	bUseCompression		= messageIn.GetHeaderValue("Use-Compression") != null;
			// lngFileLength is the size after decompression, taken from Original-Size, and picks
			// the big-file paths. lngContentLength is the number of bytes on the wire.
			long	lngFileLength		= lngContentLength;
			if(bUseCompression)
			{
				SOSLogger.DebugFormat("{0}: AddFile() Use compression", _sessionID);
				string	strOriginalSize	= messageIn.GetHeaderValue("Original-Size");
				if(strOriginalSize == null)
				{
					SOSLogger.InfoFormat("{0}: Original Size is null.", _sessionID);
					throw new ServerException(ProtocolMessage.MISSING_HEADER);
				}
				SOSLogger.DebugFormat("{0}: AddFile() Original size of file is {1}", _sessionID, strOriginalSize);
				lngFileLength	   = Int64.Parse(strOriginalSize);
				decompressFileName += ".gz";
			}

			// Receive the message body and create a file stream from the content.
			FileStream inputFile	= null;
			try
			{
				if(lngFileLength > BIG_FILE_SIZE)
				{
					inputFile			= MessageBody.ReceiveBig(decompressFileName, _socket, _sessionID, lngContentLength, _crypto);
				}
				else if(lngFileLength > 0 || bUseCompression || _crypto == null)
				{
					inputFile			= MessageBody.Receive(decompressFileName, _socket, _sessionID, lngContentLength, _crypto);
				}
				else
				{
					// Let's handle empty files on this end.  It's both quicker and ensures the client VSSInt service
					// will not receive a zero-length file. (Bug 1071)
					inputFile			= new FileStream(decompressFileName, FileMode.Create);
				}
				if(inputFile == null)
				{
					throw new ServerException(ProtocolMessage.OPERATION_FAILED);
				}

                // The extension is the text after the last '.', or the whole name when there is no
                // dot, and is compared case-insensitively. On a match, the received file and any
                // ".gz" copy are deleted, and inputFile is set to null so the finally block skips
                // it.
                if (Server.ExcludedExtensions != null)
                {
                    int ndx = fileName.LastIndexOf('.');
                    string ext = fileName.Substring(ndx + 1);
                    int n = Server.ExcludedExtensions.Count;
                    string excludedExt;
                    for (int i = 0; i < n; i++)
                    {
                        excludedExt = (string)Server.ExcludedExtensions[i];
                        if (String.Compare(excludedExt, ext, true) == 0)
                        {
                            // Close the file and delete it
                            if (inputFile != null)
                            {
                                inputFile.Close();
                                try
                                {
                                    File.Delete(inputFile.Name);
                                    if (File.Exists(decompressFileName))
                                        File.Delete(decompressFileName);
                                }
                                catch { }
                                inputFile = null;
                            }
                            throw new ServerException(ProtocolMessage.OPERATION_FAILED);
                        }
                    }
                }
			}
			finally
			{
				// The receive stream is closed here. When the upload is not compressed, the closed
				// stream is kept and later used only for its Name, or reopened where CanRead is
				// false.
				if(inputFile != null)
				{
					inputFile.Flush();
					inputFile.Close();
				}
			}

			IVSStoSOSItem vssItem		= null;
			IVSStoSOSItem vssItemFile	= null;
			try
			{
				if(bUseCompression)
				{
					// Decompression writes fileNameTemp from the ".gz" copy, which is then
					// deleted; the big-file variant is chosen by the original size.
					if(lngFileLength > BIG_FILE_SIZE)
					{
						inputFile	= ServerUtil.UncompressBigFile(fileNameTemp, decompressFileName, lngFileLength);
					}
					else
					{
						inputFile	= ServerUtil.UncompressFile(fileNameTemp, decompressFileName, lngFileLength);
					}
					File.Delete(decompressFileName);
				}
				if(inputFile == null)
				{
					throw new ServerException(ProtocolMessage.OPERATION_FAILED);
				}

				string	strProject	= messageIn.GetHeaderValue("Project");

				// This also rejects uploads that had no File header, now that their body has been
				// consumed.
				if(strProject == null || strProject.Length == 0 || bUseTmpFile)
				{
					throw new ServerException(ProtocolMessage.MISSING_HEADER);
				}
				SOSLogger.DebugFormat("{0}: AddFile() Project name is {1}", _sessionID, strProject);

				if(Server.RightsEnabled && ((GetProjectRights(strProject) & VSStoSOSRights.VSSRIGHTS_ADDRENREM) == 0))
				{
					throw new ServerException(ProtocolMessage.BAD_PERMISSIONS, strProject);
				}

				vssItem					= _database.GetCurrentVSSItem(strProject);
				if(vssItem == null)
				{
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
				}

				string	strComment	= messageIn.GetHeaderValue("Log");
				if(strComment == null)
				{
					strComment	= "";
				}
				else
				{
					SOSLogger.DebugFormat("{0}: AddFile() Comment is {1}", _sessionID, strComment);
				}

				bool	bCalcChecksum	= false;
				bool	bKeywordMasks	= _database.KeywordMasks;		// If keywords are on, we'll need a checksum.
				// A checksum is taken only when keyword masks are on and the client has a working
				// folder, and it is taken before Add so a change made by Add can be detected.
				bCalcChecksum			= bNoWorkingFolder ? false : bKeywordMasks;
				long	cksumForIncoming= 0;
				if(bCalcChecksum)
				{
					cksumForIncoming	= SharedUtils.GetChecksum(inputFile.Name);
				}

				VSStoSOSFlags	flags	= VSStoSOSFlags.VSSFLAG_USERRONO | VSStoSOSFlags.VSSFLAG_REPMERGE;
				string			str		= messageIn.GetHeaderValue("Keep-Checked-Out");			
				if(str != null)
				{
					SOSLogger.DebugFormat("{0}: AddFile() Keep checked out", _sessionID);

					// "yes" in any case sets KEEPYES and any other value sets KEEPNO; without the
					// header, neither flag is set.
					if(String.Compare(str, "yes", true) == 0)
					{
						flags	|= VSStoSOSFlags.VSSFLAG_KEEPYES;
					}
					else
					{
						flags	|= VSStoSOSFlags.VSSFLAG_KEEPNO;
					}
				}

				if(messageIn.GetHeaderValue("Unix-EOL-Marker") != null)
				{
					SOSLogger.DebugFormat("{0}: AddFile() UNIX EOL marker", _sessionID);
					flags	|= VSStoSOSFlags.VSSFLAG_EOLLF;
				}
				else if(messageIn.GetHeaderValue("Mac-EOL-Marker") != null)
				{
					SOSLogger.DebugFormat("{0}: AddFile() Mac EOL marker", _sessionID);
					flags	|= VSStoSOSFlags.VSSFLAG_EOLCR;
				}

				str			= messageIn.GetHeaderValue("Mod Time");
				if(str != null)
				{
					SOSLogger.DebugFormat("{0}: AddFile() Modification time is {1}", _sessionID, str);
					flags	|= VSStoSOSFlags.VSSFLAG_TIMEMOD;
					// The temp file's last write time is set from Mod Time before Add, and
					// VSSFLAG_TIMEMOD tells Add to use it.
					File.SetLastWriteTimeUtc(fileNameTemp, ServerUtil.DateTimeFromDateString(str, true));
				}

				VssToSOSEncoding	nEncodingType	= VssToSOSEncoding.VSSENCODING_AUTODETECT;
				str			= messageIn.GetHeaderValue("File-Encoding-Type");
				if(!String.IsNullOrEmpty(str))
				{
					SOSLogger.DebugFormat("{0}: AddFile() File encoding type is {1}", _sessionID, str);
					try
					{
						// A non-numeric value keeps AUTODETECT, while any integer is cast to the
						// enum as it stands.
						nEncodingType	= (VssToSOSEncoding)System.Convert.ToInt32(str);
					}
					catch{}
				}

				// A null result from Add is reported as ALREADY_EXISTS, with no project or file
				// headers.
				vssItemFile	= vssItem.Add(fileNameTemp, strComment, flags, nEncodingType);
				long	lngReplyLength	= 0;
				long	outputFileSize	= 0;

				if (vssItemFile != null)
				{
					messageOut.Number	= ProtocolMessage.FILE_ADDED;
					messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
					messageOut.AddHeader( new ProtocolHeader("File", fileName) );
					AddCheckoutHeaders(messageIn, messageOut, vssItemFile);
					if(!bIgnoreDates)
					{
						DateTime	theDate;
						int			theVersion;
						vssItemFile.GetVSSVersionInfo(out theDate, out theVersion);
						messageOut.AddHeader( new ProtocolHeader("Date", ServerUtil.ConvertDate(theDate) ) );
					}
					// If the checksum after Add differs, the reply carries the changed file with
					// its Content-Length. If it matches, bCalcChecksum is cleared so no body is
					// sent.
					if(bCalcChecksum)
					{
						long	chksumAfter		= SharedUtils.GetChecksum(fileNameTemp);
						if(chksumAfter != cksumForIncoming)
						{
							// inputFile may be the stream closed after receipt; it is reopened by
							// name so its length and content can be read.
							if(!inputFile.CanRead)
							{
								inputFile	= File.OpenRead(inputFile.Name);
							}
							outputFileSize	= inputFile.Length;
							if(bUseCompression)
							{
								messageOut.AddHeader( new ProtocolHeader("Original-Size", outputFileSize.ToString()) );
								string	strFileName		= inputFile.Name;
								if(outputFileSize > BIG_FILE_SIZE)
								{
									inputFile = ServerUtil.CompressBigFile(inputFile);
								}
								else
								{
									inputFile		= ServerUtil.CompressFile(inputFile);
								}
								// If the compressed stream has the same name as its input, the
								// reply goes out uncompressed: Compress is cleared and both
								// compression headers are removed.
								if(String.Compare(inputFile.Name, strFileName, true) == 0)
								{
									bUseCompression		= messageOut.Compress = false;
									messageOut.RemoveHeader("Use-Compression");
									messageOut.RemoveHeader("Original-Size");
								}
							}

							lngReplyLength		= inputFile.Length;
							messageOut.AddHeader( new ProtocolHeader("Content-Length", lngReplyLength.ToString()) );
						}
						else
						{
							bCalcChecksum	= false;
						}
					}
				}
				else
				{
					messageOut.Number	= ProtocolMessage.ALREADY_EXISTS;
				}
				// The header is sent on every outcome; a body follows only when Add changed the
				// file.
				messageOut.Send(_socket);
				if(bCalcChecksum)
				{
					if(!inputFile.CanRead)
					{
						inputFile	= File.OpenRead(inputFile.Name);
					}
					if(outputFileSize > BIG_FILE_SIZE)
					{
						MessageBody.SendBig(_socket, _crypto, inputFile);
					}
					else
					{
						MessageBody.Send(_socket, _crypto, inputFile);
					}
				}
			}
			finally
			{
				if(vssItemFile != null) vssItemFile.Dispose();
				if(vssItem != null) vssItem.Dispose();
				if(inputFile != null)
				{
					// Closed before deletion; a failed delete is ignored so cleanup never hides
					// the real result.
					inputFile.Close();
					try
					{
                        // Bug 2273, the file was locked.
						File.Delete(inputFile.Name);
					}
					catch{}
				}
			}

			SOSLogger.DebugFormat("{0}: Exit AddFile()", _sessionID);
		}

		/// <summary>
		/// Shares Project/File into Share-Project and, with "Branch After Share", branches the new
		/// copy. It then replies through GetFile, which reads the request's Project and File
		/// headers, so the FILE reply carries the source path's file. It needs read rights on the
		/// source and add rights on the target.
		/// </summary>
		private void Share(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter Share()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strFileName		= messageIn.GetHeaderValue("File");
			if(strFileName != null)
			{
				SOSLogger.DebugFormat("{0}: Share() File name is {1}", _sessionID, strFileName);
			}
			else
			{
				SOSLogger.DebugFormat("{0}: Share() File name is null", _sessionID);
			}
			string	strProject		= messageIn.GetHeaderValue("Project");
			if(strProject != null)
			{
				SOSLogger.DebugFormat("{0}: Share() Project name is {1}", _sessionID, strProject);
			}
			else
			{
				SOSLogger.DebugFormat("{0}: Share() Project name is null", _sessionID);
			}
			string	strShareProject	= messageIn.GetHeaderValue("Share-Project");
			if(strShareProject != null)
			{
				SOSLogger.DebugFormat("{0}: Share() Share project name is {1}", _sessionID, strShareProject);
			}
			else
			{
				SOSLogger.DebugFormat("{0}: Share() Share project name is null", _sessionID);
			}
			if(strProject == null || strFileName == null || strShareProject == null)
			{
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			}
			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_READ);
			CheckRights(strShareProject, VSStoSOSRights.VSSRIGHTS_ADDRENREM);

			IVSStoSOSItem vssParentItem		= null;
			IVSStoSOSItem vssItemFile		= null;
			IVSStoSOSItem vssNewItemFile	= null;

			try
			{
				string	path	= ProjectPathCombine(strProject, strFileName);

				vssParentItem	= _database.GetCurrentVSSItem(strShareProject);
				if(vssParentItem == null)
				{
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strShareProject);
				}

				vssItemFile		= _database.GetCurrentVSSItem(path);
				if(vssItemFile == null)
				{
					// Disposed and set to null here so the finally block does not dispose it a
					// second time.
					vssParentItem.Dispose();
					vssParentItem	= null;
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, path);
				}
				string	strComment	= messageIn.GetHeaderValue("Log");
				if(strComment == null)
				{
					strComment	= "";
				}
				else
				{
					SOSLogger.DebugFormat("{0}: Share() Comment is {1}", _sessionID, strComment);
				}

				vssParentItem.Share(vssItemFile, strComment, VSStoSOSFlags.VSSFLAG_GETNO);

				bool	bBranch		= messageIn.GetHeaderValue("Branch After Share") != null;
				if(bBranch)
				{
					SOSLogger.DebugFormat("{0}: Share() Branch after share", _sessionID);
					// The shared copy is found at the same file name under Share-Project, and it
					// is that copy that gets branched.
					string	shareFileName	= ProjectPathCombine(strShareProject, strFileName);
					vssNewItemFile			= _database.GetCurrentVSSItem(shareFileName);
					if(vssNewItemFile == null)
					{
						vssParentItem.Dispose();
						vssParentItem	= null;
						vssItemFile.Dispose();
						vssItemFile		= null;
						throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, shareFileName);
					}
					vssNewItemFile.Branch(strComment, VSStoSOSFlags.VSSFLAG_GETNO);
					vssNewItemFile.Dispose();
					vssNewItemFile		= null;
				}

				GetFile(messageIn, messageOut);
			}
			finally
			{
				if(vssNewItemFile != null) vssNewItemFile.Dispose();
				if(vssItemFile != null) vssItemFile.Dispose();
				if(vssParentItem != null) vssParentItem.Dispose();
			}

			SOSLogger.DebugFormat("{0}: Exit Share()", _sessionID);
		}

		/// <summary>
		/// Creates a subproject under strShareProjectParent named by "New Project Name", or else by
		/// the last segment of strProject. Each file of the source is shared into it, branched if
		/// asked, and sent as its own FILE message. When bRecursive is set, subprojects are handled
		/// by calling this method again with the new project as parent.
		/// </summary>
		private void ShareProject(string strProject, string strShareProjectParent, 
										string strComment, bool bRecursive, ProtocolMessage messageIn)
		{
			SOSLogger.DebugFormat("{0}: Enter ShareProject(2)", _sessionID);
			if(strProject == null || strShareProjectParent == null)
			{
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			}
			// A path with no '/' is rejected. For "$/a/b" the default share name is "b".
			int		index		= strProject.LastIndexOf( '/' );
			if(index == -1)
			{
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT);
			}
			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_READ);
			CheckRights(strShareProjectParent, VSStoSOSRights.VSSRIGHTS_ADDRENREM);

			IVSStoSOSItem vssParentItem		= null;
			IVSStoSOSItem vssNewProjItem	= null;
			IVSStoSOSItem vssItemFile		= null;
			IVSStoSOSItem vssSourceProj		= null;
			VSStoSOSItems vssItems			= null;
			try
			{
				vssParentItem	= _database.GetCurrentVSSItem(strShareProjectParent);
				if(vssParentItem == null)
				{
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strShareProjectParent);
				}

				string	shareName	= messageIn.GetHeaderValue("New Project Name");
				SOSLogger.DebugFormat("{0}: ShareProject(2) New project name is {1}", _sessionID, shareName);
				if(String.IsNullOrEmpty(shareName))
				{
					shareName	= strProject.Substring(index + 1);
				}
				else
				{
					// The header is removed after first use because recursive calls get the same
					// messageIn, so nested subprojects take their own source names.
					messageIn.RemoveHeader("New Project Name");
				}

				vssNewProjItem	= vssParentItem.NewSubproject(shareName, strComment);
				if(vssNewProjItem == null)
				{
					vssParentItem.Dispose();
					vssParentItem	= null;
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, shareName);
				}

				// shareSpec is the new project's spec; recursion passes it as the parent so nested
				// projects are created inside it.
				string	shareSpec	= vssNewProjItem.Spec;
				vssSourceProj		= _database.GetCurrentVSSItem(strProject);
				if(vssSourceProj == null)
				{
					vssParentItem.Dispose();
					vssParentItem	= null;
					vssNewProjItem.Dispose();
					vssNewProjItem	= null;
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
				}
				bool	bBranch		= messageIn.GetHeaderValue("Branch After Share") != null;
				
				vssItems		= vssSourceProj.GetItems(false);
				string			spec;
				string			file;
				foreach( IVSStoSOSItem vssItem in vssItems)
				{
					// Subprojects are skipped unless bRecursive is set, and items of any other
					// type are ignored.
					if(bRecursive && vssItem.Type == VSStoSOSItemType.VSSITEM_PROJECT)
					{
						ShareProject(ProjectPathCombine(strProject, vssItem.Name), shareSpec,
														strComment, bRecursive, messageIn);
					}
					else if(VSStoSOSItemType.VSSITEM_FILE == vssItem.Type)
					{
						vssNewProjItem.Share(vssItem, strComment, VSStoSOSFlags.VSSFLAG_GETNO);
						file			= vssItem.Name;

						if(bBranch)
						{
							SOSLogger.DebugFormat("{0}: ShareProject(2) Branch after share", _sessionID);
							spec		= ProjectPathCombine(shareSpec, file);
							vssItemFile	= _database.GetCurrentVSSItem(spec);
							if(vssItemFile == null)
							{
								throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);
							}
							vssItemFile.Branch(strComment, VSStoSOSFlags.VSSFLAG_GETNO);
							vssItemFile.Dispose();
							vssItemFile		= null;
						}
						// Sends the file from the new location, and SendFile still applies any
						// Version or Label header in the request.
						GetFile(shareSpec, vssItem.Name, messageIn);
					}
				}
			}
			finally
			{
				if(vssItems != null) vssItems.Dispose();
				if(vssItemFile != null) vssItemFile.Dispose();
				if(vssParentItem != null) vssParentItem.Dispose();
				if(vssNewProjItem != null) vssNewProjItem.Dispose();
				if(vssSourceProj != null) vssSourceProj.Dispose();
			}

			SOSLogger.DebugFormat("{0}: Exit ShareProject(2)", _sessionID);
		}

		/// <summary>
		/// Shares the Project header into Share-Project, recursively unless "Recursive" is absent
		/// or "no" in any case. The SUCCESS reply goes out only after every FILE message written by
		/// the recursive share.
		/// </summary>
		private void ShareProject(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter ShareProject(1)", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject		= messageIn.GetHeaderValue("Project");
			if(strProject != null)
			{
				SOSLogger.DebugFormat("{0}: ShareProject() Project name is {1}", _sessionID, strProject);
			}
			else
			{
				SOSLogger.DebugFormat("{0}: ShareProject() Project name is null", _sessionID);
			}
			string	strShareProject	= messageIn.GetHeaderValue("Share-Project");
			if(strShareProject != null)
			{
				SOSLogger.DebugFormat("{0}: ShareProject() Share project name is {1}", _sessionID, strShareProject);
			}
			else
			{
				SOSLogger.DebugFormat("{0}: ShareProject() Share project name is null", _sessionID);
			}
			string	strComment		= messageIn.GetHeaderValue("Log");
			if(strComment != null)
			{
				SOSLogger.DebugFormat("{0}: ShareProject() Comment is {1}", _sessionID, strComment);
			}
			bool	bRecursive		= false;
			string	recursive		= messageIn.GetHeaderValue("Recursive");
			if(recursive != null && String.Compare(recursive, "no", true) != 0)
			{
				SOSLogger.DebugFormat("{0}: ShareProject() Recursive is {1}", _sessionID, recursive);
				bRecursive		= true;
			}

			ShareProject(strProject, strShareProject, strComment, bRecursive, messageIn);

			string	strMessageID		= messageIn.GetHeaderValue("Message-ID");
			if(strMessageID != null)
			{
				SOSLogger.DebugFormat("{0}: ShareProject() Message ID is {1}", _sessionID, strMessageID);
			}
			messageOut.Number			= ProtocolMessage.SUCCESS;
			messageOut.AddHeader( new ProtocolHeader("Response-To", strMessageID) );
			// _messageId is post-incremented, as it also is by GetFile for each FILE message, so
			// every outgoing message gets a fresh ID.
			messageOut.AddHeader( new ProtocolHeader("Message-ID", ServerUtil.FormatInt(_messageId++, 8, '0')) );
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit ShareProject(1)", _sessionID);
		}
	
		/// <summary>
		/// Static, so all Client instances share this lock object.
		/// </summary>
		private static object _syncGetProjTree = new object();

		/// <summary>
		/// Reads the "name = value" lines of a srcsafe.ini into hd, with lower-case names.
		/// </summary>
		private bool ReadSrcsafeIni(string strSrcsafeIni, Dictionary<string, string> hd)
		{
			try
			{
				// The file is read before the lock is taken, so a read failure returns false and
				// leaves hd untouched.
				string[] lines = File.ReadAllLines(strSrcsafeIni);
				lock(hd)
				{
					// The dictionary is cleared and refilled under a lock on hd itself, so readers
					// that also lock hd never see it half filled.
					hd.Clear();
					foreach(string line in lines)
					{
						string strLine = line.Trim();
						int nEquals = strLine.IndexOf('=');
						// A line is kept only if it has an '=' after at least one character and
						// does not start with ';' or '['. A later duplicate key overwrites an
						// earlier one. For example, "Journal_File = j = 1" gives key
						// "journal_file" and value "j = 1".
						if(nEquals > 0 && !strLine.StartsWith(";") && !strLine.StartsWith("["))
						{
							hd[strLine.Substring(0, nEquals).Trim().ToLower()] = strLine.Substring(nEquals + 1).Trim();
						}
					}
				}
				return true;
			}
			catch(Exception e)
			{
				SOSLogger.ErrorFormat("{0}: Unable to read {1}: {2}", _sessionID, strSrcsafeIni, e.Message);
				return false;
			}
		}

		/// <summary>
		/// A user that cannot be found gets VSSRIGHTS_NONE, so every rights test against the result
		/// fails.
		/// </summary>
		private VSStoSOSRights GetProjectRights(string strProject)
		{
			IVSStoSOSUser vssUser	= null;
			try
			{
				vssUser		= _database.GetUser(_username);
				return (vssUser != null) ? vssUser.GetProjectRights(strProject) : VSStoSOSRights.VSSRIGHTS_NONE;
			}
			finally
			{
				if(vssUser != null) vssUser.Dispose();
			}
		}

		/// <summary>
		/// Adds Locked-By for a checked out file, and with Send-Checkout-Project its check-out project
		/// and, for clients that take it, the check-out comment.
		/// </summary>
		private void AddCheckoutHeaders(ProtocolMessage messageIn, ProtocolMessage messageOut, IVSStoSOSItem vssItem)
		{
			string	strUser		= null;
			string	strProject	= null;
			string	strComment	= String.Empty;
			bool	bSendCheckoutProject	= (messageIn.GetHeaderValue("Send-Checkout-Project") != null);
			VSStoSOSFileStatus	nStatus	= vssItem.IsCheckedOut;
			if(VSStoSOSFileStatus.VSSFILE_CHECKEDOUT_ME == nStatus)
			{
				strUser		= _username;
				if(bSendCheckoutProject)
				{
					// The project passed is the request's Project header.
					strProject	= vssItem.GetCheckoutProjectForUser(_username, messageIn.GetHeaderValue("Project"), out strComment);
				}
			}
			else if(VSStoSOSFileStatus.VSSFILE_CHECKEDOUT == nStatus)
			{
				// For another user's checkout, project and comment are always read, but
				// Locked-Project is added only with Send-Checkout-Project.
				IVSStoSOSCheckout vssCheckout	= vssItem.GetCheckout(1);
				if(vssCheckout != null)
				{
					strUser		= vssCheckout.Username;
					strProject	= vssCheckout.Project;
					strComment	= vssCheckout.Comment;
					vssCheckout.Dispose();
				}
			}
			// A file that is not checked out gets none of these headers.
			if(strUser == null) return;

			messageOut.AddHeader( new ProtocolHeader("Locked-By", strUser) );
			if(bSendCheckoutProject && strProject != null)
			{
				messageOut.AddHeader( new ProtocolHeader("Locked-Project", strProject) );
			}
			if((_bIsClient_50 || messageIn.GetHeaderValue("Locked-Comment") != null) && !String.IsNullOrEmpty(strComment))
			{
				// As in GetFileList, CRLF becomes CR so the comment fits in one header value.
				messageOut.AddHeader( new ProtocolHeader("Locked-Comment", strComment.Replace("\r\n", "\r")) );
			}
		}

		/// <summary>
		/// Creates one subproject named by the last segment of Project. For example, "$/a/b/" is
		/// trimmed to "$/a/b", which gives parent "$/a/" and name "b". A value whose last '/' is at
		/// position 0 or absent is rejected. The comment defaults to _DefaultAddComment, and the
		/// reply is FILE_ADDED with the trimmed path.
		/// </summary>
		private void CreateProject(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter CreateProject()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			strProject			= strProject.TrimEnd('/');
			int		index		= strProject.LastIndexOf('/');
			if(index < 1) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
			string	strParent	= strProject.Substring(0, index + 1);
			string	strComment	= messageIn.GetHeaderValue("Log");
			SOSLogger.InfoFormat("{0}: CreateProject project: {1}", _sessionID, strProject);

			CheckRights(strParent, VSStoSOSRights.VSSRIGHTS_ADDRENREM);

			IVSStoSOSItem vssParent		= null;
			IVSStoSOSItem vssNewProject	= null;
			try
			{
				vssParent		= _database.GetCurrentVSSItem(strParent);
				if(vssParent == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strParent);
				vssNewProject	= vssParent.NewSubproject(strProject.Substring(index + 1), (strComment == null) ? _DefaultAddComment : strComment);
				if(vssNewProject == null) throw new ServerException(ProtocolMessage.OPERATION_FAILED, strProject);
			}
			finally
			{
				if(vssNewProject != null) vssNewProject.Dispose();
				if(vssParent != null) vssParent.Dispose();
			}

			messageOut.Number	= ProtocolMessage.FILE_ADDED;
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit CreateProject(): {1}", _sessionID, strProject);
		}

		/// <summary>
		/// Sends a file of the client's Project and File (a given Version or Label, else the latest).
		/// </summary>
		private void GetFile(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter GetFile()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			string	strFileName	= messageIn.GetHeaderValue("File");
			if(strProject == null || strFileName == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);

			SendFile(strProject, strFileName, messageIn, messageOut);
			SOSLogger.DebugFormat("{0}: Exit GetFile(): {1}", _sessionID, strFileName);
		}

		/// <summary>
		/// Sends one file of a project in a FILE message of its own.
		/// </summary>
		private void GetFile(string strProject, string strFileName, ProtocolMessage messageIn)
		{
			// A separate message is built so each shared file goes out with its own Message-ID,
			// apart from the caller's reply. Compression follows the request's Use-Compression
			// header.
			ProtocolMessage messageOut	= new ProtocolMessage(_crypto);
			messageOut.AddHeader( new ProtocolHeader("Message-ID", ServerUtil.FormatInt(_messageId++, 8, '0')) );
			if(messageIn.GetHeaderValue("Use-Compression") != null)
			{
				messageOut.Compress		= true;
			}
			SendFile(strProject, strFileName, messageIn, messageOut);
		}

		/// <summary>
		/// Fetches the file into a temp path, with Version taking precedence over Label and the
		/// current item used otherwise. It sends a FILE header with version and checkout headers,
		/// then the body. Only non-empty files are compressed, and SendBig is chosen by the length
		/// actually sent. The temp copies are deleted whether or not sending succeeds.
		/// </summary>
		private void SendFile(string strProject, string strFileName, ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			string	path			= ProjectPathCombine(strProject, strFileName);
			string	strVersion		= messageIn.GetHeaderValue("Version");
			string	strLabel		= messageIn.GetHeaderValue("Label");
			SOSLogger.InfoFormat("{0}: GetFile file: {1} version: {2} label: {3}", _sessionID, path, strVersion, strLabel);

			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_READ);

			VSStoSOSFlags	flags	= VSStoSOSFlags.VSSFLAG_USERRONO | VSStoSOSFlags.VSSFLAG_REPREPLACE | GetEolFlags(messageIn);
			string	strLocal		= TempPathFor(strFileName);

			IVSStoSOSItem vssItem		= null;
			IVSStoSOSItem vssVersion	= null;
			FileStream	outputFile		= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(path);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, path);
				if(!String.IsNullOrEmpty(strVersion))
				{
					// A non-numeric Version makes Int32.Parse throw.
					vssVersion	= vssItem.GetVSSItemByVersion(Int32.Parse(strVersion));
				}
				else if(!String.IsNullOrEmpty(strLabel))
				{
					vssVersion	= vssItem.GetVSSItemByVersion(strLabel);
				}
				// When no version or label was asked for, or the lookup returned null, the current
				// item is used.
				IVSStoSOSItem vssGet	= (vssVersion != null) ? vssVersion : vssItem;
				vssGet.Get(strLocal, flags);

				messageOut.Number	= ProtocolMessage.FILE;
				AddFileVersionHeaders(messageOut, vssGet, strProject, strFileName);
				// Checkout headers come from the current item, not the requested version.
				AddCheckoutHeaders(messageIn, messageOut, vssItem);

				outputFile	= File.OpenRead(strLocal);
				long	outputFileSize	= outputFile.Length;
				if(messageIn.GetHeaderValue("Use-Compression") != null && outputFileSize > 0)
				{
					messageOut.AddHeader( new ProtocolHeader("Original-Size", outputFileSize.ToString()) );
					string	strName		= outputFile.Name;
					// Compression is attempted only when the file is non-empty; BIG_FILE_SIZE
					// picks which compressor is used.
					outputFile	= (outputFileSize > BIG_FILE_SIZE) ? ServerUtil.CompressBigFile(outputFile) : ServerUtil.CompressFile(outputFile);
					if(String.Compare(outputFile.Name, strName, true) == 0)
					{
						messageOut.Compress		= false;
						messageOut.RemoveHeader("Use-Compression");
						messageOut.RemoveHeader("Original-Size");
					}
				}
				messageOut.AddHeader( new ProtocolHeader("Content-Length", outputFile.Length.ToString()) );
				messageOut.Send(_socket);
				if(outputFile.Length > BIG_FILE_SIZE)
				{
					MessageBody.SendBig(_socket, _crypto, outputFile);
				}
				else
				{
					MessageBody.Send(_socket, _crypto, outputFile);
				}
			}
			finally
			{
				if(vssVersion != null) vssVersion.Dispose();
				if(vssItem != null) vssItem.Dispose();
				if(outputFile != null)
				{
					outputFile.Close();
					DeleteTempFile(outputFile.Name);
				}
				DeleteTempFile(strLocal);
			}
		}
	}
}
