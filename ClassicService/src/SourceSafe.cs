//
// VSS 6.0/2005 has a Type library available which we use.
//

using System;
using System.IO;
using System.Text;
using System.Collections.Specialized;

namespace ClassicService
{
/// <summary>
/// A read-only view of one checkout. DisposeFromList is a second release entry point besides
/// Dispose and takes the usual disposing flag.
/// </summary>
public interface IVSStoSOSCheckout : IDisposable
{
	void DisposeFromList ( bool bDisposing );

	string Comment { get; }
	DateTime Date { get; }
	string LocalSpec { get; }
	string Machine { get; }
	string Project { get; }
	string Username { get; }
	int VersionNumber { get; }
}

/// <summary>
/// The explicit values 0 and 1 fix what each member means as an integer, so reordering the members
/// does not change a converted value.
/// </summary>
public enum VSStoSOSCheckoutType
{
	VSSCHECKOUT_EXCLUSIVE = 0,	// Checkout was done in an exclusive mode.
	VSSCHECKOUT_SHARED	= 1		// Checkout was done in an shared mode.
};

public enum VSStoSOSFileStatus
{
	VSSFILE_NOTCHECKEDOUT = 0,		// File is not currently checked out by anyone.
	VSSFILE_CHECKEDOUT = 1,			// File is checked out by another user.
	VSSFILE_CHECKEDOUT_ME = 2,		// File is checked out by the current user.
	/// <summary>
	/// The value 64 breaks the 0-2 run, so code that converts an integer to this enum must not
	/// assume the members are contiguous.
	/// </summary>
	VSSFILE_INDETERMINATE = 64		// Undetermined check out status.
}

/// <summary>
/// Open takes the ini path, user name and password as three strings. SrcSafeIni and Username have
/// only getters, so callers cannot change them through this interface.
/// </summary>
public interface IVSStoSOSDatabase : IDisposable
{
	void CleanupAfterProcessingMessage ();

	void Close();

	IVSStoSOSItem GetCurrentVSSItem ( String Spec );
	IVSStoSOSUser GetUser ( string Name );
	IVSStoSOSItem GetVSSItem ( String Spec, bool Deleted );
	void Open( String SrcSafeIni, String Username, String Password );

	string CurrentProject { get; }
	string DatabaseName { get; }
	VSStoSOSRights DefaultProjectRights { get; }
	/// <summary>
	/// MultipleCheckouts and KeywordMasks are the only settable members here, so a caller can
	/// change them on a handle after it is obtained.
	/// </summary>
	bool MultipleCheckouts { get; set; }
	bool ProjectRightsEnabled { get; }

	/// <summary>Used to cache whether we are supposed to expand keyword masks on test/get commands.</summary>
	bool KeywordMasks { get; set; }

	string SrcSafeIni { get; }
	string Username { get; }
}

/// <summary>
/// Add, Branch, NewSubproject, GetParent and GetVSSItemByVersion each hand back another
/// IVSStoSOSItem. Each returned item is IDisposable in its own right, separate from the item it
/// came from.
/// </summary>
public interface IVSStoSOSItem : IDisposable
{
	void DisposeFromList ( bool bDisposing );

	IVSStoSOSItem Add( String Local, String Comment, VSStoSOSFlags iFlags, VssToSOSEncoding iEncoding );
	IVSStoSOSItem Branch ( String Comment, VSStoSOSFlags  iFlags );
	void Checkin( string Comment, String Local, VSStoSOSFlags iFlags );
	void Checkout( string Comment, String Local, VSStoSOSFlags iFlags );

	void Destroy ();

	void Get ( string Local, VSStoSOSFlags  iFlags );

	IVSStoSOSCheckout GetCheckout( int nIdx );
	VSStoSOSCheckouts GetCheckouts ();

	/// <summary>
	/// Returns the checkout project and passes the checkout comment back through the out parameter,
	/// so a caller gets both from one call.
	/// </summary>
	string GetCheckoutProjectForUser ( String strUser, String strDefaultProj, out String strCheckoutComment );
	int GetCRC ( String strUserTempDir );
	uint GetEOLCheckSum( int nSessionID, string strTempDir, VSStoSOSFlags iEOLFlags );

	VSStoSOSItems GetItems ( bool IncludeDeleted );
	VSStoSOSItems GetItems ( bool IncludeDeleted, VSStoSOSItemType vssType );
	int GetLinkCount ();
	VSStoSOSItems GetLinks  ();

	IVSStoSOSItem GetParent ();
	HybridDictionary GetPinnedHistory();
	int GetSize ( String strUserTempDir );
	string GetProjectList();
	IVSStoSOSItem GetVSSItemByVersion ( Object Version );

	void GetVSSVersionInfo ( out DateTime dtDate, out int nVersionNumber );

	VSStoSOSVersions GetVersions ( VSStoSOSFlags iFlags );

	/// <summary>
	/// The two filtered GetVersions overloads differ only in bounding the range by two DateTime
	/// values or by two label strings. Both also take the database, session id, user name and
	/// filter label.
	/// </summary>
	VSStoSOSVersions GetVersions ( IVSStoSOSDatabase vssDB, 
		int nSessionID, VSStoSOSFlags iFlags, 
		DateTime dtFrom, DateTime dtTo, 
		String strUsername, String strFilterLabel );
	VSStoSOSVersions GetVersions ( IVSStoSOSDatabase vssDB, 
		int nSessionID, VSStoSOSFlags iFlags, 
		String strFromLabel, String strToLabel,
		String strUsername, String strFilterLabel );

	bool IsCheckedOutToUser ( string strUser, string strProject );
	bool IsDifferent ( String Local );
	/// <summary>
	/// IsPinned takes a HybridDictionary of the same type that GetPinnedHistory returns, so one
	/// fetched history can be tested against several items.
	/// </summary>
	bool IsPinned  ( System.Collections.Specialized.HybridDictionary hdPinnedHistory );

	void Label( String Label, String Comment );

	void Move ( IVSStoSOSItem vssNewParent );

	IVSStoSOSItem NewSubproject ( String Name, String Comment );

	void PostProcessGetFileList ();
	bool PreProcess4GetFileList ();

	void Share( IVSStoSOSItem vssItemToShare, String Comment, VSStoSOSFlags  iFlags );

	void UndoCheckout( String Local, VSStoSOSFlags  iFlags );

	string Name { get; set; }
	string LocalSpec { get; set; }
	VssToSOSEncoding Encoding { get; set; }
	int AutoDetectEncoding { get; set; }
	string Spec { get; }
	VSStoSOSItemType Type { get; }
	bool Binary { get; set; }
	bool Deleted { get; set; }
	VSStoSOSFileStatus IsCheckedOut { get; }
	int VersionNumber { get; }
}

/// <summary>
/// Password has a setter but no getter, so this interface lets callers change a password but never
/// read it back.
/// </summary>
public interface IVSStoSOSUser : IDisposable
{
	VSStoSOSRights GetProjectRights ( String Project );

	string Name { get; }
	string Password { set; }
}

/// <summary>
/// Each version exposes one history entry. VersionSpec is its only settable member, and GetVSSItem
/// returns an item that, like every IVSStoSOSItem, must be disposed separately.
/// </summary>
public interface IVSStoSOSVersion : IDisposable
{
	void DisposeFromList ( bool bDisposing );

	IVSStoSOSItem GetVSSItem ();
	string Action { get; }
	String Comment { get; }
	DateTime Date { get; }
	string Label { get; }
	string LabelComment { get; }
	string Username { get; }
	int VersionNumber { get; }
	string VersionSpec { get; set; }
}

}
