using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace ClassicService
{
	public partial class Client
	{
		/// <summary>
		/// GET_PROJECT (111) and CHECKOUT_PROJECT (115): sends every file of Project (with Recursive,
		/// of its subprojects too) in a FILE message of its own, then a closing SUCCESS (300).
		/// A check-out also checks each file out with the Log comment first.
		/// </summary>
		private void GetProject(ProtocolMessage messageIn, ProtocolMessage messageOut, bool bCheckout)
		{
			SOSLogger.DebugFormat("{0}: Enter GetProject()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			bool	bRecursive	= IsHeaderOn(messageIn, "Recursive");
			string	strComment	= messageIn.GetHeaderValue("Log");
			if(strComment == null) strComment	= _DefaultCheckoutComment;
			SOSLogger.InfoFormat("{0}: GetProject project: {1} recursive: {2} checkout: {3}", _sessionID, strProject, bRecursive, bCheckout);

			int		nFiles		= GetProjectFiles(strProject, bRecursive, bCheckout, strComment, messageIn);

			messageOut.Number	= ProtocolMessage.SUCCESS;
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			messageOut.AddHeader( new ProtocolHeader("Num-Files", nFiles.ToString()) );
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit GetProject(): {1}", _sessionID, strProject);
		}

		private int GetProjectFiles(string strProject, bool bRecursive, bool bCheckout, string strComment, ProtocolMessage messageIn)
		{
			VSStoSOSRights	needed	= bCheckout ? (VSStoSOSRights.VSSRIGHTS_READ | VSStoSOSRights.VSSRIGHTS_CHKUPD) : VSStoSOSRights.VSSRIGHTS_READ;
			CheckRights(strProject, needed);

			int				nFiles		= 0;
			IVSStoSOSItem	vssProject	= null;
			VSStoSOSItems	vssItems	= null;
			try
			{
				vssProject	= _database.GetCurrentVSSItem(strProject);
				if(vssProject == null || vssProject.Type != VSStoSOSItemType.VSSITEM_PROJECT) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
				vssItems	= vssProject.GetItems(false);
				foreach(IVSStoSOSItem vssItem in vssItems)
				{
					if(vssItem.Type == VSStoSOSItemType.VSSITEM_PROJECT)
					{
						if(bRecursive)
						{
							nFiles	+= GetProjectFiles(ProjectPathCombine(strProject, vssItem.Name), true, bCheckout, strComment, messageIn);
						}
					}
					else if(vssItem.Type == VSStoSOSItemType.VSSITEM_FILE)
					{
						if(bCheckout && vssItem.IsCheckedOut != VSStoSOSFileStatus.VSSFILE_CHECKEDOUT_ME)
						{
							try
							{
								CheckoutForClient(vssItem, strComment, messageIn);
							}
							catch(COMException e)
							{
								// A file that is pinned or checked out by another user is still sent;
								// its Locked-By header tells the client who holds it.
								string	hexCode	= String.Format("{0:x}", e.ErrorCode);
								if(!hexCode.EndsWith(HRESULT_LOCKED_BY_USER) && !hexCode.EndsWith(HRESULT_ALREADY_LOCKED)
									&& !hexCode.EndsWith(HRESULT_PINNED_TO_VERSION))
								{
									throw;
								}
								SOSLogger.WarnFormat("{0}: GetProject() {1} not checked out: {2}", _sessionID, vssItem.Spec, e.Message);
							}
						}
						GetFile(strProject, vssItem.Name, messageIn);
						nFiles++;
					}
				}
			}
			finally
			{
				if(vssItems != null) vssItems.Dispose();
				if(vssProject != null) vssProject.Dispose();
			}
			return nFiles;
		}

		/// <summary>
		/// Checks a file out to the session's user. The check-out's local copy is the file in the
		/// user's temp folder; with "Remove Local Copy" (a header, or the Client-Cookie value) no
		/// local copy is made or recorded.
		/// </summary>
		private void CheckoutForClient(IVSStoSOSItem vssItem, string strComment, ProtocolMessage messageIn)
		{
			bool	bRemoveLocal	= IsHeaderOn(messageIn, ProtocolMessage.COOKIE_REMOVE_LOCAL_COPY)
									|| String.Compare(messageIn.GetHeaderValue("Client-Cookie"), ProtocolMessage.COOKIE_REMOVE_LOCAL_COPY, true) == 0;

			VSStoSOSFlags	flags	= VSStoSOSFlags.VSSFLAG_USERRONO | VSStoSOSFlags.VSSFLAG_REPREPLACE | GetEolFlags(messageIn);
			string	strLocal	= String.Empty;
			if(bRemoveLocal)
			{
				SOSLogger.DebugFormat("{0}: Checkout {1} without a local copy", _sessionID, vssItem.Spec);
				flags	|= VSStoSOSFlags.VSSFLAG_GETNO;
			}
			else
			{
				strLocal	= TempPathFor(vssItem.Name);
			}
			vssItem.Checkout(strComment, strLocal, flags);
		}

		private VSStoSOSFlags GetEolFlags(ProtocolMessage messageIn)
		{
			if(messageIn.GetHeaderValue("Unix-EOL-Marker") != null) return VSStoSOSFlags.VSSFLAG_EOLLF;
			if(messageIn.GetHeaderValue("Mac-EOL-Marker") != null) return VSStoSOSFlags.VSSFLAG_EOLCR;
			return VSStoSOSFlags.VSSFLAG_NONE;
		}

		private string TempPathFor(string strFileName)
		{
			string	strLocal	= Path.Combine(_userTempDir, strFileName);
			if(!IsPathInsideFolder(_userTempDir, strLocal)) throw new ServerException(ProtocolMessage.OPERATION_FAILED);
			return strLocal;
		}

		/// <summary>
		/// Reads the Project and File headers (404 when missing), checks the project's rights and
		/// returns the file's item (401 when not found).
		/// </summary>
		private IVSStoSOSItem GetRequestedFile(ProtocolMessage messageIn, VSStoSOSRights rights, out string strProject, out string strFileName)
		{
			strProject	= messageIn.GetHeaderValue("Project");
			strFileName	= messageIn.GetHeaderValue("File");
			if(strProject == null || strFileName == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);

			CheckRights(strProject, rights);

			string	path	= ProjectPathCombine(strProject, strFileName);
			IVSStoSOSItem vssItem	= _database.GetCurrentVSSItem(path);
			if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, path);
			if(vssItem.Type != VSStoSOSItemType.VSSITEM_FILE)
			{
				vssItem.Dispose();
				throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, path);
			}
			return vssItem;
		}

		/// <summary>Adds Project, File, Version and Date of the file's current version.</summary>
		private void AddFileVersionHeaders(ProtocolMessage messageOut, IVSStoSOSItem vssItem, string strProject, string strFileName)
		{
			DateTime	theDate;
			int			theVersion;
			vssItem.GetVSSVersionInfo(out theDate, out theVersion);
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			messageOut.AddHeader( new ProtocolHeader("File", strFileName) );
			messageOut.AddHeader( new ProtocolHeader("Version", theVersion.ToString()) );
			messageOut.AddHeader( new ProtocolHeader("Date", ServerUtil.ConvertDate(theDate)) );
		}

		/// <summary>
		/// GET_FILE_INFO (112) → FILE_INFO (205). Headers: Project, File, Version, Date, Type
		/// (binary/text), Size, Num-Checkouts, Num-Links and the check-out headers. Body: one
		/// group of lines per check-out: user, project, date, comment (CRLF as CR).
		/// </summary>
		private void GetFileInfo(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter GetFileInfo()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject;
			string	strFileName;
			StringBuilder	sb			= new StringBuilder();
			IVSStoSOSItem	vssItem		= null;
			VSStoSOSCheckouts vssCheckouts	= null;
			try
			{
				vssItem		= GetRequestedFile(messageIn, VSStoSOSRights.VSSRIGHTS_READ, out strProject, out strFileName);
				SOSLogger.InfoFormat("{0}: GetFileInfo file: {1}", _sessionID, vssItem.Spec);
				AddFileVersionHeaders(messageOut, vssItem, strProject, strFileName);
				messageOut.AddHeader( new ProtocolHeader("Type", vssItem.Binary ? "binary" : "text") );
				messageOut.AddHeader( new ProtocolHeader("Size", vssItem.GetSize(_userTempDir).ToString()) );
				messageOut.AddHeader( new ProtocolHeader("Num-Links", vssItem.GetLinkCount().ToString()) );
				AddCheckoutHeaders(messageIn, messageOut, vssItem);

				vssCheckouts	= vssItem.GetCheckouts();
				messageOut.AddHeader( new ProtocolHeader("Num-Checkouts", vssCheckouts.Count.ToString()) );
				foreach(IVSStoSOSCheckout vssCheckout in vssCheckouts)
				{
					sb.AppendFormat("{0}\r\n", vssCheckout.Username);
					sb.AppendFormat("{0}\r\n", vssCheckout.Project);
					sb.AppendFormat("{0}\r\n", ServerUtil.ConvertDate(vssCheckout.Date));
					sb.AppendFormat("{0}\r\n", (vssCheckout.Comment ?? String.Empty).Replace("\r\n", "\r"));
				}
			}
			finally
			{
				if(vssCheckouts != null) vssCheckouts.Dispose();
				if(vssItem != null) vssItem.Dispose();
			}

			messageOut.Number	= ProtocolMessage.FILE_INFO;
			if(sb.Length > 0)
			{
				bool	bUseCompression	= (messageIn.GetHeaderValue("Use-Compression") != null);
				byte[]	data		= ServerUtil.StringToByte(_crypto, bUseCompression, sb.ToString(), messageOut);
				messageOut.AddHeader( new ProtocolHeader("Content-Length", data.Length.ToString()) );
				messageOut.Send(_socket);
				MessageBody.Send(_socket, _crypto, data);
			}
			else
			{
				messageOut.AddHeader( new ProtocolHeader("Content-Length", "0") );
				messageOut.Send(_socket);
			}

			SOSLogger.DebugFormat("{0}: Exit GetFileInfo()", _sessionID);
		}

		/// <summary>
		/// LOCK_FILE (106) → FILE_LOCKED (304): checks Project/File out with the Log comment.
		/// Reply headers: Project, File, Version, Date and the check-out headers.
		/// </summary>
		private void LockFile(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter LockFile()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strComment	= messageIn.GetHeaderValue("Log");
			if(strComment == null) strComment	= _DefaultCheckoutComment;
			string	strProject;
			string	strFileName;
			IVSStoSOSItem vssItem	= null;
			string	strLocal		= null;
			try
			{
				vssItem		= GetRequestedFile(messageIn, VSStoSOSRights.VSSRIGHTS_CHKUPD, out strProject, out strFileName);
				SOSLogger.InfoFormat("{0}: LockFile file: {1}", _sessionID, vssItem.Spec);
				strLocal	= TempPathFor(vssItem.Name);
				CheckoutForClient(vssItem, strComment, messageIn);

				messageOut.Number	= ProtocolMessage.FILE_LOCKED;
				AddFileVersionHeaders(messageOut, vssItem, strProject, strFileName);
				AddCheckoutHeaders(messageIn, messageOut, vssItem);
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
				DeleteTempFile(strLocal);
			}
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit LockFile()", _sessionID);
		}

		/// <summary>
		/// UNLOCK_FILE (107) → FILE_UNLOCKED (302): undoes the user's check-out of Project/File
		/// (402 when the user has not checked it out). Reply headers: Project, File, Version, Date.
		/// </summary>
		private void UnlockFile(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter UnlockFile()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject;
			string	strFileName;
			IVSStoSOSItem vssItem	= null;
			string	strLocal		= null;
			try
			{
				vssItem		= GetRequestedFile(messageIn, VSStoSOSRights.VSSRIGHTS_CHKUPD, out strProject, out strFileName);
				SOSLogger.InfoFormat("{0}: UnlockFile file: {1}", _sessionID, vssItem.Spec);
				if(vssItem.IsCheckedOut != VSStoSOSFileStatus.VSSFILE_CHECKEDOUT_ME)
				{
					messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
					messageOut.AddHeader( new ProtocolHeader("File", strFileName) );
					throw new ServerException(ServerException.FILE_IS_UNLOCKED, vssItem.Spec);
				}
				strLocal	= TempPathFor(vssItem.Name);
				vssItem.UndoCheckout(strLocal, VSStoSOSFlags.VSSFLAG_USERRONO | VSStoSOSFlags.VSSFLAG_DELYES);

				messageOut.Number	= ProtocolMessage.FILE_UNLOCKED;
				AddFileVersionHeaders(messageOut, vssItem, strProject, strFileName);
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
				DeleteTempFile(strLocal);
			}
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit UnlockFile()", _sessionID);
		}

		/// <summary>
		/// CHECKIN (110) → CHECKIN_COMPLETE (301): the body is the new content, sent as for
		/// ADD_FILE (Content-Length, Use-Compression with Original-Size, Unix-/Mac-EOL-Marker);
		/// Keep-Checked-Out: yes keeps the check-out; Log is the comment. Reply headers:
		/// Project, File, Version (the new one), Date and the check-out headers.
		/// </summary>
		private void Checkin(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter Checkin()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strFileName	= messageIn.GetHeaderValue("File");
			// The body is read before anything can fail, so that the connection stays in step.
			string	strLocal	= ReceiveClientFile(messageIn, String.IsNullOrEmpty(strFileName) ? "TmpFile" : strFileName);
			IVSStoSOSItem vssItem	= null;
			try
			{
				string	strProject;
				vssItem		= GetRequestedFile(messageIn, VSStoSOSRights.VSSRIGHTS_CHKUPD, out strProject, out strFileName);
				SOSLogger.InfoFormat("{0}: Checkin file: {1}", _sessionID, vssItem.Spec);

				string	strComment	= messageIn.GetHeaderValue("Log");
				if(strComment == null) strComment	= _DefaultCheckinComment;

				VSStoSOSFlags	flags	= VSStoSOSFlags.VSSFLAG_USERRONO | VSStoSOSFlags.VSSFLAG_DELNO | GetEolFlags(messageIn);
				string	str		= messageIn.GetHeaderValue("Keep-Checked-Out");
				flags	|= (str != null && String.Compare(str, "yes", true) == 0) ? VSStoSOSFlags.VSSFLAG_KEEPYES : VSStoSOSFlags.VSSFLAG_KEEPNO;

				str		= messageIn.GetHeaderValue("Mod Time");
				if(str != null)
				{
					flags	|= VSStoSOSFlags.VSSFLAG_TIMEMOD;
					File.SetLastWriteTimeUtc(strLocal, ServerUtil.DateTimeFromDateString(str, true));
				}

				vssItem.Checkin(strComment, strLocal, flags);

				messageOut.Number	= ProtocolMessage.CHECKIN_COMPLETE;
				AddFileVersionHeaders(messageOut, vssItem, strProject, strFileName);
				AddCheckoutHeaders(messageIn, messageOut, vssItem);
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
				DeleteTempFile(strLocal);
			}
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit Checkin()", _sessionID);
		}

		/// <summary>
		/// Receives a file body as AddFile does (Content-Length; Use-Compression with
		/// Original-Size) into the user's temp folder and returns its path.
		/// </summary>
		private string ReceiveClientFile(ProtocolMessage messageIn, string strFileName)
		{
			string	sContentLength	= messageIn.GetHeaderValue("Content-Length");
			if(sContentLength == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			long	lngContentLength	= Int64.Parse(sContentLength);
			bool	bUseCompression	= messageIn.GetHeaderValue("Use-Compression") != null;
			string	strOriginalSize	= bUseCompression ? messageIn.GetHeaderValue("Original-Size") : sContentLength;
			long	lngFileLength	= (strOriginalSize != null) ? Int64.Parse(strOriginalSize) : lngContentLength;
			// The body is read under a name of its own before the other headers are checked.
			string	strReceived		= Path.Combine(_userTempDir, Guid.NewGuid().ToString("N") + ".body");
			string	strLocal		= null;

			FileStream	inputFile	= null;
			try
			{
				if(lngFileLength > BIG_FILE_SIZE)
				{
					inputFile	= MessageBody.ReceiveBig(strReceived, _socket, _sessionID, lngContentLength, _crypto);
				}
				else if(lngContentLength > 0 || _crypto == null)
				{
					inputFile	= MessageBody.Receive(strReceived, _socket, _sessionID, lngContentLength, _crypto);
				}
				else
				{
					inputFile	= new FileStream(strReceived, FileMode.Create);
				}
				if(inputFile == null) throw new ServerException(ProtocolMessage.OPERATION_FAILED);
				inputFile.Close();
				inputFile	= null;
				if(strOriginalSize == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
				strLocal	= TempPathFor(strFileName);
				DeleteTempFile(strLocal);
				if(bUseCompression)
				{
					inputFile	= ServerUtil.UncompressFile(strLocal, strReceived, lngFileLength);
					if(inputFile == null) throw new ServerException(ProtocolMessage.OPERATION_FAILED);
				}
				else
				{
					File.Move(strReceived, strLocal);
				}
			}
			finally
			{
				if(inputFile != null) inputFile.Close();
				DeleteTempFile(strReceived);
			}
			return strLocal;
		}

		private void DeleteTempFile(string strFile)
		{
			if(strFile == null) return;
			try
			{
				if(File.Exists(strFile))
				{
					File.SetAttributes(strFile, FileAttributes.Normal);
					File.Delete(strFile);
				}
			}
			catch(Exception e)
			{
				SOSLogger.ErrorFormat("{0}: Error removing temp file '{1}': {2}", _sessionID, strFile, e.Message);
			}
		}

		/// <summary>
		/// BRANCH (121) → SUCCESS (300): breaks the share link of Project/File (without File, of
		/// every file of Project), giving it its own history. Reply headers: Project, File,
		/// Version, Date of the branched file.
		/// </summary>
		private void Branch(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter Branch()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			string	strFileName	= messageIn.GetHeaderValue("File");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			string	strComment	= messageIn.GetHeaderValue("Log");
			if(strComment == null) strComment	= _DefaultShareComment;

			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_CHKUPD);

			string	path		= String.IsNullOrEmpty(strFileName) ? strProject : ProjectPathCombine(strProject, strFileName);
			SOSLogger.InfoFormat("{0}: Branch item: {1}", _sessionID, path);
			IVSStoSOSItem vssItem		= null;
			IVSStoSOSItem vssBranched	= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(path);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, path);
				vssBranched	= vssItem.Branch(strComment, VSStoSOSFlags.VSSFLAG_GETNO);

				messageOut.Number	= ProtocolMessage.SUCCESS;
				if(String.IsNullOrEmpty(strFileName))
				{
					messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
				}
				else
				{
					AddFileVersionHeaders(messageOut, (vssBranched != null) ? vssBranched : vssItem, strProject, strFileName);
				}
			}
			finally
			{
				if(vssBranched != null) vssBranched.Dispose();
				if(vssItem != null) vssItem.Dispose();
			}
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit Branch()", _sessionID);
		}
	}
}
