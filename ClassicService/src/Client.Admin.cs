/*
 * Handles two session requests: changing the logged-in user's password in the database, and
 * sending what the server knows of itself as a text body.
 */
using System;
using System.Text;

namespace ClassicService
{
	public partial class Client
	{
		private void ChangePassword(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter ChangePassword()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			string	strPassword		= messageIn.GetHeaderValue("Encoded-Password");
			// Encoded-Password takes precedence over Password and is decoded with Rot47; when
			// neither is present, the request fails with MISSING_HEADER.
			strPassword				= (strPassword != null) ? ServerUtil.Rot47(strPassword) : messageIn.GetHeaderValue("Password");
			if(strPassword == null)
			{
				throw new ServerException(ProtocolMessage.MISSING_HEADER);
			}

			IVSStoSOSUser vssUser	= null;
			try
			{
				vssUser		= _database.GetUser(_username);
				if(vssUser == null)
				{
					throw new ServerException(ProtocolMessage.NO_SUCH_FILE_OR_PROJECT, _username);
				}
				vssUser.Password	= strPassword;
				// Keeps the session's stored password in step with the one just set in the
				// database.
				_password			= strPassword;
			}
			finally
			{
				// The user object is disposed even when the lookup or setting the password throws.
				if(vssUser != null) vssUser.Dispose();
			}
			SOSLogger.WarnFormat("{0}: User '{1}' changed the password.", _sessionID, _username);

			// The reply is a bare SUCCESS with no body.
			messageOut.Number	= ProtocolMessage.SUCCESS;
			messageOut.Send(_socket);
			SOSLogger.DebugFormat("{0}: Exit ChangePassword()", _sessionID);
		}

		/// <summary>
		/// Sends "Name:value" lines of what the server knows of itself.
		/// </summary>
		private void GetMetaServerInfo(ProtocolMessage messageIn, ProtocolMessage messageOut)
		{
			SOSLogger.DebugFormat("{0}: Enter GetMetaServerInfo()", _sessionID);
			if(messageIn == null || messageOut == null) return;

			StringBuilder	strBuilder	= new StringBuilder();
			strBuilder.AppendFormat("Server-Version:{0}{1}", _strServerVersion, "\r\n");
			strBuilder.AppendFormat("Build:{0} {1}{2}", BuildSettings.BuildString, BuildSettings.EditionString, "\r\n");
			strBuilder.AppendFormat("Licenses:{0}{1}", Server.LicenseCount, "\r\n");
			// An unset expiration (DateTime.MinValue) is sent as an empty value, giving
			// "Expiration-Date:\r\n".
			strBuilder.AppendFormat("Expiration-Date:{0}{1}", (Server.ExpirationDate == DateTime.MinValue) ? "" : ServerUtil.ConvertDate(Server.ExpirationDate), "\r\n");
			// VSSDatabases and Aliases are read as parallel lists, so index i pairs a database
			// with its alias.
			for(int i = 0; i < Server.VSSDatabases.Count; i++)
			{
				strBuilder.AppendFormat("Database:{0}|{1}{2}", Server.VSSDatabases[i], Server.Aliases[i], "\r\n");
			}
			strBuilder.AppendFormat("SSAPI-Version-2005:{0}{1}", (_database is VSS2005Database) ? "yes" : "no", "\r\n");
			strBuilder.AppendFormat("Bug-Tracking:{0}{1}", Server.BugTrackingURL, "\r\n");

			// Only the presence of Use-Compression counts, whatever its value.
			bool	bUseCompression	= (messageIn.GetHeaderValue("Use-Compression") != null);
			byte[]	returnData		= ServerUtil.StringToByte(_crypto, bUseCompression, strBuilder.ToString(), messageOut);
			messageOut.Number		= ProtocolMessage.SUCCESS;
			// Content-Length is the length of the bytes StringToByte returned, and
			// MessageBody.Send writes exactly those bytes after the header.
			messageOut.AddHeader( new ProtocolHeader("Content-Length", returnData.Length.ToString()) );
			messageOut.Send(_socket);
			MessageBody.Send(_socket, _crypto, returnData);
			SOSLogger.DebugFormat("{0}: Exit GetMetaServerInfo()", _sessionID);
		}
	}
}
