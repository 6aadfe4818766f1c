/*
 * Pairs a header name with its value as two mutable strings and gathers header names and one error
 * code as string constants. A header is built with the two-argument constructor, or with the empty
 * one followed by the Name and Value setters. Neither path checks, trims or copies what it
 * receives.
 */
using System;

namespace ClassicService
{

public class ProtocolHeader
{
	/// <summary>
	/// These constants are the literal header text, and the spelling is mixed: most use hyphens,
	/// but some use spaces, such as STATUS_SEARCH and VSS6_BUILD. Each value must be kept exactly
	/// as written and cannot be derived from the constant's own name.
	/// </summary>
	public const string DATABASE = "Database";
	public const string USERNAME = "Username";
	public const string ENCODED_PASSWORD = "Encoded-Password";
	public const string PASSWORD = "Password";						// Crypto Password from Client to Seed Srand
	public const string PROTOCOL_VERSION = "Protocol-Version";
	public const string SSAPI_VERSION_2005 = "SSAPI-Version-2005";
	public const string SERVER_VERSION = "Server-Version";
	public const string MESSAGE_ID = "Message-ID";
	public const string RESPONSE_TO = "Response-To";
	public const string CONTENT_LENGTH = "Content-Length";
	public const string PROJECT = "Project";
	public const string SHARE_PROJECT = "Share-Project";
	public const string MOVETO_PROJECT = "MoveTo-Project";
	public const string FILE = "File";
	public const string VERSION = "Version";
	public const string LABEL = "Label";
	public const string LOG = "Log";
	public const string RECURSIVE = "Recursive";
	public const string LOCKED_BY = "Locked-By";
	public const string LOCKED_PROJECT = "Locked-Project";
	public const string LOCKED_COMMENT = "Locked-Comment";
	public const string DATE = "Date";
	public const string CLIENT_COOKIE = "Client-Cookie";
	public const string PERMANENT = "Permanent";
	public const string NAME = "Name";
	public const string USE_COMPRESSION = "Use-Compression";
	public const string ORIGINAL_SIZE = "Original-Size";
	public const string DAYS_LEFT = "Days-Left";
	public const string KEEP_CHECKED_OUT = "Keep-Checked-Out";
	public const string UNIX_EOL_MARKER = "Unix-EOL-Marker";
	public const string MAC_EOL_MARKER = "Mac-EOL-Marker";									// MacOS that is.
	public const string SEND_CHECKSUM = "Send-Checksum";
	public const string SEND_CHECKOUT_PROJECT = "Send-Checkout-Project";
	public const string SEND_ACTION = "Send-Action";
	public const string SEND_PIN_STATUS = "Send-Pin-Status";								// If set, returns head/...;version# for all files
	public const string PIN_STATUS = "Pin-Status";
	public const string SUPPORT_PIN_STATUS = "Support-Pin-Status";
	public const string SUPPORT_BUG_TRACKING = "Support-Bug-Tracking";
	public const string VSS6_BUILD = "VSS6 Build";
	public const string ERROR_ID = "Error-ID";
	public const string FROM_DATE = "From-Date";
	public const string TO_DATE = "To-Date";
	public const string FROM_LABEL = "From-Label";
	public const string TO_LABEL = "To-Label";
	public const string IGNORE_FILES = "Ignore-Files";
	public const string DEPLOY_DIR = "Deploy-Directory";
	public const string READONLY = "Read-only";
	public const string STATUS_SEARCH = "Status Search";
	public const string DATABASE_ALIASES = "Database Aliases";
	public const string SEND_SHARE_INFO = "Send Share Info";
	public const string SEND_LABEL_COMMENT = "Send Label Comment";
	public const string KEY_LENGTH = "Key Length";
	public const string BRANCH_AFTER_SHARE = "Branch After Share";
	public const string HEADER_NEW_PROJECT_NAME = "New Project Name";
	public const string MOD_TIME = "Mod Time";
	public const string MOD_TIME_WITH_SECONDS = "Mod Time w Sec";
	public const string TYPE = "Type";
	public const string SIZE = "Size";
	public const string NUM_CHECKOUTS = "Num-Checkouts";
	public const string NUM_LINKS = "Num-Links";
	public const string NUM_FILES = "Num-Files";
	public const string NUM_DELETED_FILES = "Num-Deleted-Files";
	public const string NUM_PROJECTS = "Num-Projects";
	public const string NUM_DELETED_PROJECTS = "Num-Deleted-Projects";
	public const string IGNORE_REMOTE_DATES = "Ignore-Remote-Dates";
	public const string RESOLVE_BUGS = "Resolve-Bugs";
	public const string BUGS = "Bug-IDs";
	public const string BUG_TRACKING_USERNAME = "Bug-Tracking-Username";
	public const string BUG_TRACKING_PASSWORD = "Bug-Tracking-Password";
	public const string SEARCH_MATCH_CHECKOUT_PROJECTS = "Search Match Checkout Projects";
	public const string FILE_ENCODING_TYPE = "File-Encoding-Type";
	public const string FILE_ENCODING_AUTODETECT = "Auto-Detect-Encoding-Type";
	public const string WILDCARD = "Wildcard";
	public const string USE_REGEX = "Use-RegEx";
	public const string NO_WORKING_FOLDER = "No-Working-Folder";
	public const string REFRESH_PENDING_CHECKOUTS = "RefreshPending";	// all the pending checkouts...
	/// <summary>
	/// This constant is a numeric code held as text, not a header name. If it is parsed and passed
	/// to ServerException, 421 - 400 = 21 selects "BAD_PERMISSIONS" from that class's message
	/// table.
	/// </summary>
	public const string ERROR_ID_USER_NOT_FOUND = "421";

	/// <summary>
	/// Both fields are plain references that start out null under the empty constructor, and either
	/// one may stay null for the object's whole life.
	/// </summary>
	private string _name;
	private string _value;

	/// <summary>
	/// Leaves the name and value null, so a header made this way has no name until the Name setter
	/// is called.
	/// </summary>
	public ProtocolHeader ()
	{
		_name = null;
		_value = null;
	}

	/// <summary>
	/// Stores both arguments as given; null or empty strings are accepted without any check.
	/// </summary>
	public ProtocolHeader ( string strName, string strValue )
	{
		_name = strName;
		_value = strValue;
	}

	/// <summary>
	/// Property Name.
	/// </summary>
	public string Name
	{
		get
		{
			return _name;
		}

		// The setter replaces _name outright, so a name can be renamed after construction,
		// including to null.
		set
		{
			_name = value;
		}
	}

	/// <summary>
	/// Property Value.
	/// </summary>
	public string Value
	{
		get
		{
			return _value;
		}

		// The value is replaced outright, just like the name, with no check on null or empty text.
		set
		{
			_value = value;
		}
	}
}

}
