/*
 * Carries an integer protocol error id inside an ApplicationException whose message text comes
 * from that id, and logs the error on construction unless told not to. Each constructor first runs
 * a base-constructor expression that maps CONNECTION_CLOSED (-100) to a fixed text and any other
 * id to _errMsgs[id - SERVER_ERROR], then calls Init to store the id and write the log line.
 */
using System;

namespace ClassicService
{

public class ServerException : ApplicationException
{
	private int _id;

	/// <summary>
	/// Stores the id of this error and optionally logs it.
	/// </summary>
	/// <param name="id"></param>
	/// <param name="data"></param>
	/// <param name="logmsg"></param>
	public void Init ( int id, string data, bool logmsg )
	{
		_id = id;

		// Message already holds the looked-up text here because the base constructor ran first;
		// when logmsg is false, only the id is kept.
		if ( logmsg == false )
		{
			return;
		}

		if ( data == null )
		{
			SOSLogger.ErrorFormat ( "{0} - Server Exception ({1}): {2}", 
				DateTime.Now, id, Message );
		}
		else
		{
			SOSLogger.ErrorFormat ( "{0} - Server Exception ({1}): [{2}] - {3}", 
				DateTime.Now, id, data, Message );
		}
	}

	/// <summary>
	/// For example, id 403 gives index 3, "AUTHENTICATION_FAILED", and 422 gives index 22,
	/// "PINNED_TO_VERSION". The 31-entry table covers ids 400 through 430; any other id except -100
	/// throws IndexOutOfRangeException before Init runs.
	/// </summary>
	public ServerException ( int id ) : 
		base ( id == CONNECTION_CLOSED ? "CONNECTION CLOSED" : _errMsgs[id - SERVER_ERROR] )
	{
		Init ( id, null, true );
	}

	public ServerException ( int id, string data ) : 
		base ( id == CONNECTION_CLOSED ? "CONNECTION CLOSED" : _errMsgs[id - SERVER_ERROR] )
	{
		Init ( id, data, true );
	}

	public ServerException ( int id, string data, bool logmsg ) : 
		base ( id == CONNECTION_CLOSED ? "CONNECTION CLOSED" : _errMsgs[id - SERVER_ERROR] )
	{
		Init ( id, data, logmsg );
	}

	/// <summary>
	/// The id of this error.
	/// </summary>
	public int Id { get { return _id; } }

	// Chose -100 arbitrarily since our error ids start at 400...
	public static int CONNECTION_CLOSED = -100;

	public const int SERVER_ERROR = 400;
	public const int FILE_NOT_FOUND = 401;
	public const int FILE_IS_UNLOCKED = 402;
	public const int FILE_ALREADY_EXISTS = 409;
	public const int ALREADY_CHECKED_OUT = 410;
	public const int USER_LOCKED_OUT = 411;
	public const int BAD_CHALLENGE = 403;
	public const int DB_BAD_SOURCESAFE_INI = 416;
	public const int PINNED_TO_VERSION = 422;

	// First member of array corresponds to error id 400
	private static string[] _errMsgs = {
		"OPERATION_FAILED", 
		"NO_SUCH_FILE_OR_PROJECT",
		"NOT_LOCKED", 
		"AUTHENTICATION_FAILED", 
		"MISSING_HEADER", 
		"INVALID_LABEL", 
		"INVALID_VERSION", 
		"UNRECOGNIZED_MESSAGE", 
		"INVALID_PROTOCOL_VERSION", 
		"ALREADY_EXISTS", 
		"ALREADY_LOCKED", 
		"UNAUTHORIZED_USER", 
		"SERVER_EXPIRED", 
		"KEY_NOT_FOUND", 
		"KEY_EXPIRED", 
		"INVALID_KEY", 
		// These are SOS specific...
		"BAD_SRCSAFE_INI",
		"MISSING_SRCSAFE_AUTO",
		"MISSING_CRYPTO",
		"CHECKIN_MERGE_FAILED",
		"FAILED_DATABASE_OPEN",
		"BAD_PERMISSIONS",
		"PINNED_TO_VERSION",
		"INVALID_BUG_TRACKING_LOGIN",
		"INVALID_BUG_TRACKING_URL",
		"EXCEPTION_IN_BUG_TRACKING",
		"INVALID_REGEX",
		"FROM_LABEL_NOT_FOUND",
		"TO_LABEL_NOT_FOUND",
		"BOTH_LABELS_NOT_FOUND",
		"FROM_LABEL_FOUND_BEFORE_TO"
	}; 
}

}
