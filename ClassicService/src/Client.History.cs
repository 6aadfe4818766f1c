/*
 * Serves the read and label requests on items: file and project history, labelling, name and
 * check-out search, reading and setting properties, and pinning. Each handler reads its headers
 * from messageIn and rejects missing ones with a ServerException. It then checks the user's rights
 * on the project, opens the item from _database, and disposes every VSS object it opened in a
 * finally block before answering. History and search build a CRLF-separated text body, which is
 * converted to bytes and sent after the header message; its Content-Length carries the byte count.
 * The other handlers answer with headers only, some of them through SendItemSuccess.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ClassicService
{
	public partial class Client
	{
		/// <summary>Longest label VSS accepts.</summary>
		private const int MAX_LABEL_LENGTH = 31;

		/// <summary>
		/// FILE_HISTORY (204) for Project + File. Body: per version (newest first) the lines
		/// version, user, date (time_t), action, comment, label and, with "Send Label Comment",
		/// the label comment.
		/// </summary>
		private void GetFileHistory(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter GetFileHistory()", _sessionID);
			// A null message ends the handler silently, with nothing sent; the other handlers
			// below follow the same pattern.
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			string	strFileName	= messageIn.GetHeaderValue("File");
			if(strProject == null || strFileName == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			string	path		= ProjectPathCombine(strProject, strFileName);
			SOSLogger.InfoFormat("{0}: GetFileHistory file: {1}", _sessionID, path);

			// Rights are checked on the project rather than the file, and before the database is
			// touched. A user without read rights therefore gets the rights error even for a file
			// that does not exist.
			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_READ);

			// False here because file history lines carry no item spec; project history passes
			// true because its versions can come from several files.
			string	strResult	= GetHistory(path, VSStoSOSFlags.VSSFLAG_NONE, false, messageIn);

			SendHistory(ProtocolMessage.FILE_HISTORY, strResult, messageIn, messageOut);
			SOSLogger.DebugFormat("{0}: Exit GetFileHistory(): {1}", _sessionID, path);
		}

		/// <summary>
		/// PROJECT_HISTORY (206) for Project, with its files' changes unless "Ignore-Files", and
		/// its subprojects' with "Recursive". Body: per version the lines item spec, version, user,
		/// date, action, comment, label and, with "Send Label Comment", the label comment.
		/// </summary>
		private void GetProjectHistory(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter GetProjectHistory()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			SOSLogger.InfoFormat("{0}: GetProjectHistory project: {1}", _sessionID, strProject);

			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_READ);

			// Recursion stays off unless Recursive is given with a value other than "no";
			// Ignore-Files is added to the same flag set.
			VSStoSOSFlags	flags	= IsHeaderOn(messageIn, "Recursive") ? VSStoSOSFlags.VSSFLAG_RECURSYES : VSStoSOSFlags.VSSFLAG_RECURSNO;
			if(IsHeaderOn(messageIn, "Ignore-Files"))
			{
				SOSLogger.DebugFormat("{0}: GetProjectHistory() Ignore files", _sessionID);
				flags	|= VSStoSOSFlags.VSSFLAG_HISTIGNOREFILES;
			}

			string	strResult	= GetHistory(strProject, flags, true, messageIn);

			SendHistory(ProtocolMessage.PROJECT_HISTORY, strResult, messageIn, messageOut);
			SOSLogger.DebugFormat("{0}: Exit GetProjectHistory(): {1}", _sessionID, strProject);
		}

		/// <summary>
		/// A header given with any value but "no".
		/// </summary>
		private static bool IsHeaderOn(ProtocolMessage messageIn, string strName)
		{
			string	value	= messageIn.GetHeaderValue(strName);
			// The compare ignores case and surrounding whitespace, so " No " turns the header off.
			// An empty value turns it on, and an absent header is off.
			return value != null && String.Compare(value.Trim(), "no", true) != 0;
		}

		/// <summary>
		/// The history body of an item, filtered by From-Date/To-Date (time_t), From-Label/To-Label,
		/// Username (the user who made the change) and Label (only labelled versions).
		/// </summary>
		private string GetHistory(string spec, VSStoSOSFlags flags, bool bWithSpec, ProtocolMessage messageIn)
		{
			string	strFromLabel	= messageIn.GetHeaderValue("From-Label");
			string	strToLabel		= messageIn.GetHeaderValue("To-Label");
			// An empty label header counts as absent, so an empty From-Label does not switch the
			// query to a label range.
			if(strFromLabel != null && strFromLabel.Length == 0) strFromLabel	= null;
			if(strToLabel != null && strToLabel.Length == 0) strToLabel	= null;
			DateTime	dtFrom		= ReadHistoryDate(messageIn, "From-Date");
			DateTime	dtTo		= ReadHistoryDate(messageIn, "To-Date");
			string	strUser			= messageIn.GetHeaderValue("Username");
			if(strUser != null && strUser.Length == 0) strUser	= null;
			// Empty: all versions; not empty: only labelled versions.
			string	strFilterLabel	= String.IsNullOrEmpty(messageIn.GetHeaderValue("Label")) ? String.Empty : "*";
			// Only presence counts here: any value, even "no", adds the label-comment line to
			// every version.
			bool	bLabelComment	= (messageIn.GetHeaderValue("Send Label Comment") != null);
			SOSLogger.DebugFormat("{0}: GetHistory() {1} from {2}/{3} to {4}/{5} user {6}", _sessionID, spec,
										dtFrom, strFromLabel, dtTo, strToLabel, strUser);

			StringBuilder		strBuilder	= new StringBuilder();
			IVSStoSOSItem		vssItem		= null;
			VSStoSOSVersions	vssVersions	= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(spec);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);

				// A label range takes precedence over dates when either label is given. The date
				// bounds still apply in the loop below, so both can narrow the result.
				if(strFromLabel != null || strToLabel != null)
				{
					vssVersions	= vssItem.GetVersions(_database, _sessionID, flags, strFromLabel, strToLabel, strUser, strFilterLabel);
				}
				else
				{
					vssVersions	= vssItem.GetVersions(_database, _sessionID, flags, dtFrom, dtTo, strUser, strFilterLabel);
				}

				foreach(IVSStoSOSVersion vssVersion in vssVersions)
				{
					// Filters again here: not every wrapper applies all of them.
					DateTime	dtVersion	= vssVersion.Date;
					// Drops the fraction of a second to match ReadHistoryDate, which truncates the
					// bounds the same way. Without this, a version at 12:00:00.4 would fall
					// outside a To-Date of 12:00:00.
					dtVersion	= new DateTime(dtVersion.Year, dtVersion.Month, dtVersion.Day, dtVersion.Hour, dtVersion.Minute, dtVersion.Second);
					// DateTime.MinValue stands for no bound on that side.
					if(dtFrom != DateTime.MinValue && dtVersion < dtFrom) continue;
					if(dtTo != DateTime.MinValue && dtVersion > dtTo) continue;
					// User names are compared without regard to case.
					if(strUser != null && String.Compare(strUser, vssVersion.Username, true) != 0) continue;
					if(strFilterLabel.Length > 0 && String.IsNullOrEmpty(vssVersion.Label)) continue;

					if(bWithSpec)
					{
						string	versionSpec	= vssVersion.VersionSpec;
						// Keeps the text before the last ';', so a spec such as "$/A/b.txt;5"
						// becomes "$/A/b.txt". An index of 0 or -1 leaves the spec unchanged.
						int		index		= (versionSpec == null) ? -1 : versionSpec.LastIndexOf(';');
						if(index > 0) versionSpec	= versionSpec.Substring(0, index);
						// A null spec still writes an empty line, which keeps the number of lines
						// per version fixed.
						strBuilder.AppendFormat("{0}{1}", versionSpec, "\r\n");
					}
					strBuilder.AppendFormat("{0}{1}", vssVersion.VersionNumber, "\r\n");
					strBuilder.AppendFormat("{0}{1}", vssVersion.Username, "\r\n");
					// The date line uses the untruncated Date, not the copy used for filtering.
					strBuilder.AppendFormat("{0}{1}", ServerUtil.ConvertDate(vssVersion.Date), "\r\n");
					// Every text field goes through OneLine, so a multi-line comment or label
					// cannot add lines and shift every later field.
					strBuilder.AppendFormat("{0}{1}", OneLine(vssVersion.Action), "\r\n");
					strBuilder.AppendFormat("{0}{1}", OneLine(vssVersion.Comment), "\r\n");
					strBuilder.AppendFormat("{0}{1}", OneLine(vssVersion.Label), "\r\n");
					if(bLabelComment)
					{
						strBuilder.AppendFormat("{0}{1}", OneLine(vssVersion.LabelComment), "\r\n");
					}
				}
			}
			finally
			{
				// Versions are disposed before the item they were read from. This finally block
				// also runs when the item is missing or a step throws.
				if(vssVersions != null) vssVersions.Dispose();
				if(vssItem != null) vssItem.Dispose();
			}
			return strBuilder.ToString();
		}

		/// <summary>
		/// A time_t header as the local time the VSS layer compares with, or DateTime.MinValue.
		/// </summary>
		private DateTime ReadHistoryDate(ProtocolMessage messageIn, string strName)
		{
			string	str		= messageIn.GetHeaderValue(strName);
			// A missing or empty header yields MinValue, which GetHistory reads as no bound.
			if(String.IsNullOrEmpty(str)) return DateTime.MinValue;
			try
			{
				DateTime	date	= ServerUtil.DateTimeFromDateString(str, false);
				// Reduced to whole seconds, matching the truncation applied to each version date.
				return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second);
			}
			catch(Exception e)
			{
				// Any parse failure becomes an operation-failed error that names the header and
				// its value.
				SOSLogger.ErrorFormat("{0}: Bad date {1}: {2} ({3})", _sessionID, strName, str, e.Message);
				throw new ServerException(ProtocolMessage.OPERATION_FAILED, strName + ": " + str);
			}
		}

		/// <summary>
		/// Turns line breaks into lone carriage returns: "a\r\nb" and "a\nb" both become "a\rb", so
		/// the value stays in its one slot of the CRLF-separated body. Null gives an empty string.
		/// </summary>
		private static string OneLine(string str)
		{
			return (str == null) ? String.Empty : str.Replace("\r\n", "\r").Replace('\n', '\r');
		}

		private void SendHistory(int number, string strResult, ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			// Compression is chosen by the mere presence of Use-Compression, whatever its value.
			bool	bUseCompression	= (messageIn.GetHeaderValue("Use-Compression") != null);
			byte[]	returnData		= ServerUtil.StringToByte(_crypto, bUseCompression, strResult, messageOut);
			messageOut.Number		= number;
			messageOut.AddHeader( new ProtocolHeader("Project", messageIn.GetHeaderValue("Project")) );
			if(messageIn.GetHeaderValue("File") != null)
			{
				messageOut.AddHeader( new ProtocolHeader("File", messageIn.GetHeaderValue("File")) );
			}
			// Content-Length is the length of the converted bytes, not of the string.
			messageOut.AddHeader( new ProtocolHeader("Content-Length", returnData.Length.ToString()) );
			// The header message goes out first, then the body bytes through _crypto.
			messageOut.Send(_socket);
			MessageBody.Send(_socket, _crypto, returnData);
		}

		/// <summary>
		/// Labels a file (Project + File) or a project (Project) with Label, commented by Log → 300.
		/// </summary>
		private void AddLabel(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter AddLabel()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			string	strFileName	= messageIn.GetHeaderValue("File");
			string	strLabel	= messageIn.GetHeaderValue("Label");
			if(strProject == null || strLabel == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			string	strComment	= messageIn.GetHeaderValue("Log");
			// An absent Log falls back to _DefaultLabelComment, while an empty Log is kept as an
			// empty comment.
			if(strComment == null) strComment	= _DefaultLabelComment;
			// An empty File labels the project itself.
			string	spec		= String.IsNullOrEmpty(strFileName) ? strProject : ProjectPathCombine(strProject, strFileName);
			SOSLogger.InfoFormat("{0}: AddLabel {1} label: {2}", _sessionID, spec, strLabel);

			// The label is validated before the rights check, so an invalid label is reported even
			// to a user without rights.
			if(!IsValidLabel(strLabel)) throw new ServerException(ProtocolMessage.INVALID_LABEL, strLabel);

			// Labelling needs VSSRIGHTS_CHKUPD on the project, not just read rights.
			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_CHKUPD);

			IVSStoSOSItem vssItem	= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(spec);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);
				vssItem.Label(strLabel, strComment);
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
			}

			messageOut.Number	= ProtocolMessage.SUCCESS;
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			if(!String.IsNullOrEmpty(strFileName))
			{
				messageOut.AddHeader( new ProtocolHeader("File", strFileName) );
			}
			messageOut.AddHeader( new ProtocolHeader("Label", strLabel) );
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit AddLabel(): {1}", _sessionID, spec);
		}

		/// <summary>
		/// VSS labels: 1 to 31 characters, not blank, no control characters, not starting or
		/// ending with a space, and not a bare number (which would be read as a version number).
		/// </summary>
		private static bool IsValidLabel(string strLabel)
		{
			// "v1.0" passes this test; an empty label or one of 32 characters fails.
			if(String.IsNullOrEmpty(strLabel) || strLabel.Length > MAX_LABEL_LENGTH) return false;
			// Trim removes any whitespace, so a leading or trailing tab fails here as well.
			if(strLabel.Trim().Length != strLabel.Length) return false;
			bool	bAllDigits	= true;
			foreach(char c in strLabel)
			{
				if(Char.IsControl(c)) return false;
				if(!Char.IsDigit(c)) bAllDigits	= false;
			}
			// "123" is rejected because every character is a digit, while "12a" passes.
			return !bAllDigits;
		}

		/// <summary>
		/// SEARCH_RESULTS (207): the files under Project (its subprojects too with "Recursive")
		/// whose names match Wildcard (* and ?, or a regular expression with "Use-RegEx"); with
		/// "Status Search", the checked-out ones (only checkouts made in the file's own project with
		/// "Search Match Checkout Projects"). Body: per match the lines project and file, and with
		/// "Status Search" a third line, the user holding the check-out (one entry per check-out).
		/// </summary>
		private void Search(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter Search()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			string	strPattern	= messageIn.GetHeaderValue("Wildcard");
			bool	bStatus		= IsHeaderOn(messageIn, "Status Search");
			bool	bMatchProj	= IsHeaderOn(messageIn, "Search Match Checkout Projects");
			bool	bRegex		= IsHeaderOn(messageIn, "Use-RegEx");
			bool	bRecursive	= IsHeaderOn(messageIn, "Recursive");
			// A pattern is required unless this is a status search; with no pattern, every file
			// name matches.
			if(String.IsNullOrEmpty(strPattern) && !bStatus) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			SOSLogger.InfoFormat("{0}: Search project: {1} pattern: {2} regex: {3} status: {4} recursive: {5}",
										_sessionID, strProject, strPattern, bRegex, bStatus, bRecursive);

			Regex	filter		= null;
			if(!String.IsNullOrEmpty(strPattern))
			{
				try
				{
					// Wildcards become an anchored regex. Escape turns "*.cs" into "\*\.cs", and
					// the replacements then give "^.*\.cs$"; "a?b" gives "^a.b$". A pattern sent
					// with Use-RegEx is used unanchored, so it may match anywhere in the name.
					string	pattern	= bRegex ? strPattern : "^" + Regex.Escape(strPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
					// Matching ignores case, and Singleline lets '.' match any character.
					filter			= new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
				}
				catch(ArgumentException e)
				{
					// An invalid pattern surfaces as an ArgumentException from the Regex
					// constructor. Because this happens before the rights check, a bad pattern is
					// reported first.
					SOSLogger.InfoFormat("{0}: Search() bad pattern {1}: {2}", _sessionID, strPattern, e.Message);
					throw new ServerException(ProtocolMessage.INVALID_REGEX, strPattern);
				}
			}

			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_READ);

			StringBuilder	strBuilder	= new StringBuilder();
			IVSStoSOSItem vssItem	= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(strProject);
				// The starting item must be a project; a file spec gets the not-found error.
				if(vssItem == null || vssItem.Type != VSStoSOSItemType.VSSITEM_PROJECT) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
				// The search starts from the item's own Spec rather than the raw header, so result
				// lines show the database's form of the path.
				SearchProject(vssItem, vssItem.Spec, filter, bStatus, bMatchProj, bRecursive, strBuilder);
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
			}

			bool	bUseCompression	= (messageIn.GetHeaderValue("Use-Compression") != null);
			// Unlike SendHistory, this reply carries only Project, never File.
			byte[]	returnData		= ServerUtil.StringToByte(_crypto, bUseCompression, strBuilder.ToString(), messageOut);
			messageOut.Number		= ProtocolMessage.SEARCH_RESULTS;
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			messageOut.AddHeader( new ProtocolHeader("Content-Length", returnData.Length.ToString()) );
			messageOut.Send(_socket);
			MessageBody.Send(_socket, _crypto, returnData);

			SOSLogger.DebugFormat("{0}: Exit Search(): {1}", _sessionID, strProject);
		}

		/// <summary>
		/// Appends the matches of one project to strBuilder and, when bRecursive is set, descends
		/// into each subproject. Without bStatus, a match adds two lines: project and name. With
		/// bStatus, each check-out of a matching file adds three lines, so a file checked out by
		/// two users appears twice and a file not checked out does not appear.
		/// </summary>
		private void SearchProject(IVSStoSOSItem vssProject, string strSpec, Regex filter, bool bStatus, bool bMatchProj,
										bool bRecursive, StringBuilder strBuilder)
		{
			VSStoSOSItems	vssFiles	= null;
			VSStoSOSItems	vssProjects	= null;
			try
			{
				vssFiles	= vssProject.GetItems(false, VSStoSOSItemType.VSSITEM_FILE);
				foreach(IVSStoSOSItem item in vssFiles)
				{
					string	name	= item.Name;
					if(filter != null && !filter.IsMatch(name)) continue;
					if(!bStatus)
					{
						strBuilder.AppendFormat("{0}{2}{1}{2}", strSpec, name, "\r\n");
						continue;
					}
					// Files reported as not checked out are skipped before their check-outs are
					// fetched.
					if(item.IsCheckedOut == VSStoSOSFileStatus.VSSFILE_NOTCHECKEDOUT) continue;
					VSStoSOSCheckouts	vssCheckouts	= null;
					try
					{
						vssCheckouts	= item.GetCheckouts();
						foreach(IVSStoSOSCheckout vssCheckout in vssCheckouts)
						{
							// Project paths are compared without case and without trailing '/', so
							// "$/A/" equals "$/a". A null check-out project compares as empty.
							if(bMatchProj && String.Compare((vssCheckout.Project ?? "").TrimEnd('/'), strSpec.TrimEnd('/'), true) != 0) continue;
							strBuilder.AppendFormat("{0}{3}{1}{3}{2}{3}", strSpec, name, vssCheckout.Username, "\r\n");
						}
					}
					finally
					{
						if(vssCheckouts != null) vssCheckouts.Dispose();
					}
				}
				// The file list is released before subprojects are listed; setting it to null
				// keeps the finally block from disposing it a second time.
				vssFiles.Dispose();
				vssFiles	= null;

				if(bRecursive)
				{
					vssProjects	= vssProject.GetItems(false, VSStoSOSItemType.VSSITEM_PROJECT);
					foreach(IVSStoSOSItem sub in vssProjects)
					{
						string	subSpec	= ProjectPathCombine(strSpec, sub.Name);
						// With rights enabled, a subproject without read rights is skipped whole,
						// its subtree included, and no error is raised. The top project was
						// already checked by Search.
						if(Server.RightsEnabled && ((GetProjectRights(subSpec) & VSStoSOSRights.VSSRIGHTS_READ) == 0)) continue;
						SearchProject(sub, subSpec, filter, bStatus, bMatchProj, bRecursive, strBuilder);
					}
				}
			}
			finally
			{
				if(vssProjects != null) vssProjects.Dispose();
				if(vssFiles != null) vssFiles.Dispose();
			}
		}

		/// <summary>
		/// PROPERTIES (208) of Project + File or of Project, as headers: Type (0 project, 1 file),
		/// Version; a file's Size, Num-Checkouts, Num-Links, File-Encoding-Type (1 is binary) and
		/// Auto-Detect-Encoding-Type; a project's Num-Files, Num-Deleted-Files, Num-Projects and
		/// Num-Deleted-Projects.
		/// </summary>
		private void GetProperties(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter GetProperties()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			string	strFileName	= messageIn.GetHeaderValue("File");
			if(strProject == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			string	spec		= String.IsNullOrEmpty(strFileName) ? strProject : ProjectPathCombine(strProject, strFileName);
			SOSLogger.InfoFormat("{0}: GetProperties {1}", _sessionID, spec);

			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_READ);

			// Headers are gathered first and added only after the VSS objects are disposed, so a
			// failure partway through adds none of them to messageOut.
			List<ProtocolHeader>	headers	= new List<ProtocolHeader>();
			IVSStoSOSItem		vssItem		= null;
			VSStoSOSItems		vssItems	= null;
			VSStoSOSCheckouts	vssCheckouts= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(spec);
				if(vssItem == null) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, spec);

				VSStoSOSItemType	type	= vssItem.Type;
				// The numeric value of the item type enum is sent as the Type header.
				headers.Add( new ProtocolHeader(ProtocolHeader.TYPE, ((int)type).ToString()) );
				headers.Add( new ProtocolHeader(ProtocolHeader.VERSION, vssItem.VersionNumber.ToString()) );
				if(type == VSStoSOSItemType.VSSITEM_FILE)
				{
					// The check-outs stay open until the finally block; only their Count is used.
					vssCheckouts	= vssItem.GetCheckouts();
					headers.Add( new ProtocolHeader(ProtocolHeader.SIZE, vssItem.GetSize(_userTempDir).ToString()) );
					headers.Add( new ProtocolHeader(ProtocolHeader.NUM_CHECKOUTS, vssCheckouts.Count.ToString()) );
					headers.Add( new ProtocolHeader(ProtocolHeader.NUM_LINKS, vssItem.GetLinkCount().ToString()) );
					headers.Add( new ProtocolHeader(ProtocolHeader.FILE_ENCODING_TYPE, ((int)vssItem.Encoding).ToString()) );
					headers.Add( new ProtocolHeader(ProtocolHeader.FILE_ENCODING_AUTODETECT, vssItem.AutoDetectEncoding.ToString()) );
				}
				else
				{
					int	nFiles = 0, nDeletedFiles = 0, nProjects = 0, nDeletedProjects = 0;
					// Counts the direct children by kind, splitting on each child's Deleted flag.
					// Any child that is not a file is counted as a project.
					vssItems	= vssItem.GetItems(true);
					foreach(IVSStoSOSItem item in vssItems)
					{
						bool	bDeleted	= item.Deleted;
						if(item.Type == VSStoSOSItemType.VSSITEM_FILE)
						{
							if(bDeleted) nDeletedFiles++; else nFiles++;
						}
						else
						{
							if(bDeleted) nDeletedProjects++; else nProjects++;
						}
					}
					headers.Add( new ProtocolHeader(ProtocolHeader.NUM_FILES, nFiles.ToString()) );
					headers.Add( new ProtocolHeader(ProtocolHeader.NUM_DELETED_FILES, nDeletedFiles.ToString()) );
					headers.Add( new ProtocolHeader(ProtocolHeader.NUM_PROJECTS, nProjects.ToString()) );
					headers.Add( new ProtocolHeader(ProtocolHeader.NUM_DELETED_PROJECTS, nDeletedProjects.ToString()) );
				}
			}
			finally
			{
				if(vssCheckouts != null) vssCheckouts.Dispose();
				if(vssItems != null) vssItems.Dispose();
				if(vssItem != null) vssItem.Dispose();
			}

			messageOut.Number	= ProtocolMessage.PROPERTIES;
			messageOut.AddHeader( new ProtocolHeader("Project", strProject) );
			if(!String.IsNullOrEmpty(strFileName))
			{
				messageOut.AddHeader( new ProtocolHeader("File", strFileName) );
			}
			foreach(ProtocolHeader header in headers)
			{
				messageOut.AddHeader(header);
			}
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit GetProperties(): {1}", _sessionID, spec);
		}

		/// <summary>
		/// Sets a file's File-Encoding-Type (a VssToSOSEncoding number; 1 makes it binary, 2 text)
		/// and Auto-Detect-Encoding-Type (0 or 1) → 300.
		/// </summary>
		private void SetProperties(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter SetProperties()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strProject	= messageIn.GetHeaderValue("Project");
			string	strFileName	= messageIn.GetHeaderValue("File");
			if(strProject == null || String.IsNullOrEmpty(strFileName)) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			string	path		= ProjectPathCombine(strProject, strFileName);
			string	strEncoding	= messageIn.GetHeaderValue(ProtocolHeader.FILE_ENCODING_TYPE);
			string	strAutoDetect	= messageIn.GetHeaderValue(ProtocolHeader.FILE_ENCODING_AUTODETECT);
			// At least one of the two headers must be non-empty, and either one may be set alone.
			if(String.IsNullOrEmpty(strEncoding) && String.IsNullOrEmpty(strAutoDetect)) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			SOSLogger.InfoFormat("{0}: SetProperties {1} encoding: {2} auto-detect: {3}", _sessionID, path, strEncoding, strAutoDetect);

			// -1 marks a value that was not sent; the later >= 0 tests then skip it.
			int		nEncoding	= -1;
			int		nAutoDetect	= -1;
			// Both values are parsed and range-checked before rights or the item are touched, so a
			// bad value changes nothing. For example, an auto-detect value of "2", or an encoding
			// that is not a defined VssToSOSEncoding value, fails here.
			if((!String.IsNullOrEmpty(strEncoding) && (!Int32.TryParse(strEncoding, out nEncoding) ||
					!Enum.IsDefined(typeof(VssToSOSEncoding), nEncoding))) ||
			   (!String.IsNullOrEmpty(strAutoDetect) && (!Int32.TryParse(strAutoDetect, out nAutoDetect) || nAutoDetect < 0 || nAutoDetect > 1)))
			{
				throw new ServerException(ProtocolMessage.OPERATION_FAILED, path);
			}

			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_CHKUPD);

			IVSStoSOSItem vssItem	= null;
			try
			{
				vssItem		= _database.GetCurrentVSSItem(path);
				// Only files carry these properties, so a project spec gets the not-found error.
				if(vssItem == null || vssItem.Type != VSStoSOSItemType.VSSITEM_FILE) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, path);
				if(nAutoDetect >= 0)
				{
					vssItem.AutoDetectEncoding	= nAutoDetect;
				}
				if(nEncoding >= 0)
				{
					vssItem.Encoding	= (VssToSOSEncoding)nEncoding;
				}
			}
			finally
			{
				if(vssItem != null) vssItem.Dispose();
			}

			SendItemSuccess(messageOut, strProject, strFileName);

			SOSLogger.DebugFormat("{0}: Exit SetProperties(): {1}", _sessionID, path);
		}

		private void PinFile(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter PinFile()", _sessionID);
			if(messageIn == null || messageOut == null) return;
			PinOrUnpin(messageIn, messageOut, true);
			SOSLogger.DebugFormat("{0}: Exit PinFile()", _sessionID);
		}

		private void UnpinFile(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter UnpinFile()", _sessionID);
			if(messageIn == null || messageOut == null) return;
			PinOrUnpin(messageIn, messageOut, false);
			SOSLogger.DebugFormat("{0}: Exit UnpinFile()", _sessionID);
		}

		/// <summary>
		/// Pins Project + File at Version (else its current version) → 300, or unpins it → 300
		/// (also when it was not pinned). As VSS automation does it: sharing a version of a file
		/// into its own project pins it there, sharing the file itself unpins it.
		/// </summary>
		private void PinOrUnpin(ProtocolMessage messageIn, ProtocolMessage messageOut, bool bPin)
		{
			string	strProject	= messageIn.GetHeaderValue("Project");
			string	strFileName	= messageIn.GetHeaderValue("File");
			if(strProject == null || String.IsNullOrEmpty(strFileName)) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			string	path		= ProjectPathCombine(strProject, strFileName);
			string	strVersion	= messageIn.GetHeaderValue("Version");
			string	strComment	= messageIn.GetHeaderValue("Log");
			// A missing Log becomes an empty comment for the share.
			if(strComment == null) strComment	= String.Empty;
			SOSLogger.InfoFormat("{0}: {1} {2} version: {3}", _sessionID, bPin ? "PinFile" : "UnpinFile", path, strVersion);

			CheckRights(strProject, VSStoSOSRights.VSSRIGHTS_CHKUPD);

			int		nVersion	= 0;
			IVSStoSOSItem vssProject	= null;
			IVSStoSOSItem vssItem		= null;
			IVSStoSOSItem vssVersion	= null;
			try
			{
				vssProject	= _database.GetCurrentVSSItem(strProject);
				// The project is opened as well, because pinning and unpinning are both done as a
				// share into it.
				if(vssProject == null || vssProject.Type != VSStoSOSItemType.VSSITEM_PROJECT) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, strProject);
				vssItem		= _database.GetCurrentVSSItem(path);
				if(vssItem == null || vssItem.Type != VSStoSOSItemType.VSSITEM_FILE) throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, path);
				// Defaults to the current version. For a pin, a valid Version header overwrites
				// it: "3" pins version 3, while "0" or "x" fails.
				nVersion	= vssItem.VersionNumber;
				if(bPin)
				{
					if(!String.IsNullOrEmpty(strVersion) && (!Int32.TryParse(strVersion, out nVersion) || nVersion < 1))
					{
						throw new ServerException(ProtocolMessage.INVALID_VERSION, strVersion);
					}
					vssVersion	= vssItem.GetVSSItemByVersion(nVersion);
					// A version number outside the file's history is reported with the number that
					// was tried.
					if(vssVersion == null) throw new ServerException(ProtocolMessage.INVALID_VERSION, nVersion.ToString());
					vssProject.Share(vssVersion, strComment, VSStoSOSFlags.VSSFLAG_GETNO);
				}
				else
				{
					bool	bPinned		= false;
					// The pinned state is read only when PreProcess4GetFileList returns true;
					// otherwise the file counts as unpinned. PostProcessGetFileList is called
					// after either outcome.
					if(vssProject.PreProcess4GetFileList())
					{
						bPinned		= vssItem.IsPinned(vssProject.GetPinnedHistory());
					}
					vssProject.PostProcessGetFileList();
					if(bPinned)
					{
						vssProject.Share(vssItem, strComment, VSStoSOSFlags.VSSFLAG_GETNO);
					}
					else
					{
						// Unpinning a file that is not pinned changes nothing but still answers
						// success.
						SOSLogger.InfoFormat("{0}: UnpinFile() {1} is not pinned", _sessionID, path);
					}
				}
			}
			finally
			{
				if(vssVersion != null) vssVersion.Dispose();
				if(vssItem != null) vssItem.Dispose();
				if(vssProject != null) vssProject.Dispose();
			}

			if(bPin)
			{
				// The pinned version header has to be added before SendItemSuccess, which sends
				// the message.
				messageOut.AddHeader( new ProtocolHeader("Version", nVersion.ToString()) );
			}
			SendItemSuccess(messageOut, strProject, strFileName);
		}
	}
}
