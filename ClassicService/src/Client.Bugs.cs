using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Services.Protocols;
using ClassicService.DragnetService;

namespace ClassicService
{
	/// <summary>
	/// Bug tracking through the DragnetWebService web service under Server.BugTrackingURL:
	/// GET_BUGS (131 → 209 BUGS) and UPDATE_BUGS (132 → 300).
	/// </summary>
	public partial class Client
	{
		/// <summary>
		/// Label of the status that Resolve-Bugs moves the bugs to.
		/// </summary>
		private const string _mantisResolvedStatus = "Resolved";

		/// <summary>
		/// The bugs that the bug-tracking user may work on, one per line:
		/// "ID\tStatus\tSummary\r\n" (tabs and line breaks inside a field are sent as spaces).
		/// </summary>
		private void GetBugs(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter GetBugs()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			ReadBugTrackingLogin(messageIn);

			MantisItemExpanded[] items = null;
			try
			{
				DragnetWebService service = ConnectBugTracking();
				items = service.QueryMyItems(new MantisItemQueryFilter());
			}
			catch(Exception e)
			{
				throw BugTrackingException("GetBugs", e);
			}

			StringBuilder sb = new StringBuilder();
			int nBugs = 0;
			if(items != null)
			{
				foreach(MantisItemExpanded item in items)
				{
					if(item == null) continue;
					sb.Append(item.ID).Append('\t');
					sb.Append(BugField(item.Status)).Append('\t');
					sb.Append(BugField(item.Subject)).Append("\r\n");
					nBugs++;
				}
			}
			SOSLogger.InfoFormat("{0}: GetBugs() {1} bugs for {2}", _sessionID, nBugs, _mantisUsername);

			messageOut.Number = ProtocolMessage.BUGS;
			bool bUseCompression = (messageIn.GetHeaderValue("Use-Compression") != null);
			if(bUseCompression)
			{
				SOSLogger.DebugFormat("{0}: GetBugs() Use compression", _sessionID);
			}
			byte[] returnData = ServerUtil.StringToByte(_crypto, bUseCompression, sb.ToString(), messageOut);
			messageOut.AddHeader(new ProtocolHeader("Content-Length", returnData.Length.ToString()));
			messageOut.Send(_socket);
			MessageBody.Send(_socket, _crypto, returnData);

			SOSLogger.DebugFormat("{0}: Exit GetBugs()", _sessionID);
		}

		/// <summary>
		/// Adds the Log text as a comment to each bug in Bug-IDs (comma separated) and, when
		/// Resolve-Bugs is set, moves them to the "Resolved" status.
		/// </summary>
		private void UpdateBugs(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter UpdateBugs()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string strBugs = messageIn.GetHeaderValue(ProtocolHeader.BUGS);
			if(strBugs == null) throw new ServerException(ProtocolMessage.MISSING_HEADER);
			List<int> bugIds = new List<int>();
			foreach(string strId in strBugs.Split(','))
			{
				string strTrimmed = strId.Trim();
				if(strTrimmed.Length == 0) continue;
				int id;
				if(!Int32.TryParse(strTrimmed, out id)) throw new ServerException(ProtocolMessage.OPERATION_FAILED, strBugs);
				bugIds.Add(id);
			}
			if(bugIds.Count == 0) throw new ServerException(ProtocolMessage.MISSING_HEADER);

			bool bResolve = IsHeaderOn(messageIn, ProtocolHeader.RESOLVE_BUGS);

			string strComment = messageIn.GetHeaderValue(ProtocolHeader.LOG);
			if(strComment == null)
			{
				strComment = "";
			}
			SOSLogger.DebugFormat("{0}: UpdateBugs() bugs {1}, resolve {2}, comment {3}", _sessionID, strBugs, bResolve, strComment);

			ReadBugTrackingLogin(messageIn);

			try
			{
				DragnetWebService service = ConnectBugTracking();

				int resolvedStatusId = 0;
				if(bResolve)
				{
					MantisStatus[] statuses = service.GetStatusList();
					if(statuses != null)
					{
						foreach(MantisStatus status in statuses)
						{
							if(status != null && String.Compare(status.Label, _mantisResolvedStatus, true) == 0)
							{
								resolvedStatusId = status.ID;
								break;
							}
						}
					}
					if(resolvedStatusId == 0)
					{
						throw new ServerException(ProtocolMessage.EXCEPTION_IN_BUG_TRACKING, "no '" + _mantisResolvedStatus + "' status");
					}
				}

				foreach(int id in bugIds)
				{
					MantisItem item = new MantisItem();
					item.ID = id;
					item.StatusID = resolvedStatusId;
					if(strComment.Length > 0)
					{
						item.ChangeComment = new MantisItemComment();
						item.ChangeComment.UserLogin = _mantisUsername;
						item.ChangeComment.Content = strComment;
						item.ChangeComment.Posted = DateTime.Now;
					}
					if(item.ChangeComment == null && item.StatusID == 0) continue;

					SOSLogger.InfoFormat("{0}: UpdateBugs() updating bug {1}", _sessionID, id);
					service.UpdateItem(item);
				}
			}
			catch(Exception e)
			{
				throw BugTrackingException("UpdateBugs", e);
			}

			messageOut.Number = ProtocolMessage.SUCCESS;
			messageOut.Send(_socket);

			SOSLogger.DebugFormat("{0}: Exit UpdateBugs(): {1}", _sessionID, strBugs);
		}

		/// <summary>
		/// Keeps the bug-tracking login of the request (Bug-Tracking-Username and
		/// Bug-Tracking-Password) for this session; a request without them uses the last one.
		/// </summary>
		private void ReadBugTrackingLogin(ProtocolMessage messageIn)
		{
			string strUser = messageIn.GetHeaderValue(ProtocolHeader.BUG_TRACKING_USERNAME);
			string strPassword = messageIn.GetHeaderValue(ProtocolHeader.BUG_TRACKING_PASSWORD);
			if(strUser != null)
			{
				_mantisUsername = strUser;
				_mantisPassword = (strPassword != null) ? strPassword : "";
			}
			else if(strPassword != null)
			{
				_mantisPassword = strPassword;
			}
		}

		/// <summary>
		/// Points _mantisService at Server.BugTrackingURL + "/" + _mantisServiceFile and logs in
		/// with the session's bug-tracking login, setting the token in the DragnetAuth header.
		/// </summary>
		private DragnetWebService ConnectBugTracking()
		{
			string strBase = Server.BugTrackingURL;
			if(strBase == null || strBase.Trim().Length == 0)
			{
				throw new ServerException(ProtocolMessage.INVALID_BUG_TRACKING_URL, "server.bugtracking.url is not set");
			}
			strBase = strBase.Trim();
			string strUrl = strBase.EndsWith("/" + _mantisServiceFile, StringComparison.OrdinalIgnoreCase)
				? strBase
				: strBase.TrimEnd('/') + "/" + _mantisServiceFile;

			if(_mantisUsername == null || _mantisUsername.Length == 0)
			{
				throw new ServerException(ProtocolMessage.INVALID_BUG_TRACKING_LOGIN, "no bug-tracking username");
			}

			if(_mantisService == null)
			{
				_mantisService = new DragnetWebService();
			}
			_mantisService.Url = strUrl;
			_mantisService.DragnetAuthValue = null;
			SOSLogger.DebugFormat("{0}: Bug tracking login of {1} at {2}", _sessionID, _mantisUsername, strUrl);

			string strToken = _mantisService.Login(_mantisUsername, _mantisPassword != null ? _mantisPassword : "");
			if(strToken == null || strToken.Length == 0)
			{
				throw new ServerException(ProtocolMessage.INVALID_BUG_TRACKING_LOGIN, _mantisUsername);
			}

			DragnetAuth auth = new DragnetAuth();
			auth.Token = strToken;
			_mantisService.DragnetAuthValue = auth;
			return _mantisService;
		}

		/// <summary>
		/// The ServerException to answer for an exception met while talking to the bug-tracking
		/// service: 424 when its URL is bad or nothing answers there as the service, 425 for an
		/// error from the service itself.
		/// </summary>
		private Exception BugTrackingException(string strWhere, Exception e)
		{
			if(e is ServerException)
			{
				return e;
			}

			SOSLogger.ErrorFormat("{0}: {1}() bug tracking error: {2}: {3}", _sessionID, strWhere, e.GetType().Name, e.Message);
			string strUrl = (_mantisService != null) ? _mantisService.Url : Server.BugTrackingURL;
			if(e is SoapException)
			{
				return new ServerException(ProtocolMessage.EXCEPTION_IN_BUG_TRACKING, e.Message);
			}
			if(e is WebException)
			{
				WebException we = (WebException)e;
				SOSLogger.ErrorFormat("{0}: {1}() web status {2} for {3}", _sessionID, strWhere, we.Status, strUrl);
				return new ServerException(ProtocolMessage.INVALID_BUG_TRACKING_URL, strUrl);
			}
			if(e is UriFormatException)
			{
				return new ServerException(ProtocolMessage.INVALID_BUG_TRACKING_URL, strUrl);
			}
			if(e is InvalidOperationException)
			{
				// What answered is not the web service (e.g. an HTML page instead of SOAP XML).
				return new ServerException(ProtocolMessage.INVALID_BUG_TRACKING_URL, strUrl);
			}
			return new ServerException(ProtocolMessage.EXCEPTION_IN_BUG_TRACKING, e.Message);
		}

		/// <summary>
		/// A field of a 209 line: no tabs or line breaks.
		/// </summary>
		private static string BugField(string strValue)
		{
			if(strValue == null) return "";
			return strValue.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
		}
	}
}
