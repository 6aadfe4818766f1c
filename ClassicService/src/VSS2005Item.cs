using System;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

using SourceSafe2005TypeLib;

namespace ClassicService
{
	/// <summary>
	/// Wraps a SourceSafe 2005 item.
	/// </summary>
	public class VSS2005Item : IVSStoSOSItem, IDisposable
	{
		#region Class Data

		#region Protected Members

			/// <summary>
			/// Set to null on dispose. Every member checks _bDisposed first, so after Dispose the
			/// getters return defaults (empty string, 0, false, INDETERMINATE) and the setters and
			/// actions do nothing instead of throwing.
			/// </summary>
			protected IVSSItem _vssItem;

		#endregion // Protected Members

		#region Private Members

			private bool _bDisposed;

		#endregion // Private Members

		#endregion // Class Data

		#region Construction/Destruction

		/// <summary>
		/// Takes ownership of vss. Dispose or the finalizer passes it to
		/// Client.FinalReleaseComObject, so the same COM object should not be released elsewhere
		/// while this wrapper lives.
		/// </summary>
		public VSS2005Item( IVSSItem vss )
		{
			if( vss == null )
			{
				throw new ArgumentException( "The VSSItem argument cannot be null." );
			}

			_vssItem = vss;
		}

		~VSS2005Item()
		{
			// Clean up our resources
			Dispose(false);
		}

		#endregion // Construction/Destruction

		#region Public Methods

		public IVSSItem VSSItemSource
		{
			get
			{
				return _vssItem;
			}
		}

		public int AutoDetectEncoding
		{
			set
			{
				if( _bDisposed == false )
				{
					// Any non-zero value turns detection on.
					_vssItem.AutoDetectEncoding = ( value == 0 ? false : true );
				}
			}
			get
			{
				int nAutoDetect = -1;		// -1 will force us to use the proper default based on file type
				if( _bDisposed == false )
				{
					nAutoDetect = ( _vssItem.AutoDetectEncoding == false ? 0 : 1 );
				}

				return nAutoDetect;
			}
		}

		public bool Binary
		{
			set
			{
				if( _bDisposed == false )
				{
					_vssItem.Binary = value;
				}
			}
			get
			{
				bool bIsBinary = false;
				if( _bDisposed == false )
				{
					bIsBinary = _vssItem.Binary;
				}

				return bIsBinary;
			}
		}

		public bool Deleted
		{
			set
			{
				if( _bDisposed == false )
				{
					_vssItem.Deleted = value;
				}
			}
			get
			{
				bool bDeleted = false;

				if( _bDisposed == false )
				{
					bDeleted = _vssItem.Deleted;
				}

				return bDeleted;
			}
		}

		public VssToSOSEncoding Encoding
		{
			set
			{
				if( _bDisposed == false )
				{
					VSSItemEncoding vssEncoding;
					switch( value )
					{
						case VssToSOSEncoding.VSSENCODING_ANSI:
							vssEncoding = VSSItemEncoding.VSSITEM_ANSI;
							break;

						case VssToSOSEncoding.VSSENCODING_BINARY:
							vssEncoding = VSSItemEncoding.VSSITEM_BINARY;
							break;

						case VssToSOSEncoding.VSSENCODING_UNICODE:
							vssEncoding = VSSItemEncoding.VSSITEM_UNICODE;
							break;

						case VssToSOSEncoding.VSSENCODING_UNICODE_BIG_ENDIAN:
							vssEncoding = VSSItemEncoding.VSSITEM_UNICODE_BIGENDIAN;
							break;

						case VssToSOSEncoding.VSSENCODING_UNICODE_UTF8:
							vssEncoding = VSSItemEncoding.VSSITEM_UNICODEUTF8;
							break;

						// AUTODETECT and any value not listed above are stored as ANSI.
						default:
							vssEncoding = VSSItemEncoding.VSSITEM_ANSI;
							break;
					}

					_vssItem.Encoding = vssEncoding;
				}
			}
			get
			{
				// AUTODETECT is returned when disposed or when the item reports an encoding not
				// listed below.
				VssToSOSEncoding enumEncoding = VssToSOSEncoding.VSSENCODING_AUTODETECT;
				if( _bDisposed == false )
				{
					VSSItemEncoding vssEncoding = _vssItem.Encoding;

					switch( vssEncoding )
					{
						case VSSItemEncoding.VSSITEM_ANSI:
							enumEncoding = VssToSOSEncoding.VSSENCODING_ANSI;
							break;

						case VSSItemEncoding.VSSITEM_BINARY:
							enumEncoding = VssToSOSEncoding.VSSENCODING_BINARY;
							break;

						case VSSItemEncoding.VSSITEM_UNICODE:
							enumEncoding = VssToSOSEncoding.VSSENCODING_UNICODE;
							break;

						case VSSItemEncoding.VSSITEM_UNICODE_BIGENDIAN:
							enumEncoding = VssToSOSEncoding.VSSENCODING_UNICODE_BIG_ENDIAN;
							break;

						case VSSItemEncoding.VSSITEM_UNICODEUTF8:
							enumEncoding = VssToSOSEncoding.VSSENCODING_UNICODE_UTF8;
							break;
					}
				}

				return enumEncoding;
			}
		}

		public VSStoSOSFileStatus IsCheckedOut
		{
			get
			{
				VSStoSOSFileStatus enumFileStatus = VSStoSOSFileStatus.VSSFILE_INDETERMINATE;
				if( _bDisposed == false )
				{
					// The COM status value is cast directly, so this enum's values must line up
					// with the type library's.
					enumFileStatus = ( VSStoSOSFileStatus)_vssItem.IsCheckedOut;
				}
	
				return enumFileStatus;
			}
		}

		public string LocalSpec
		{
			set
			{
				if( _bDisposed == false )
				{
					_vssItem.LocalSpec = value;
				}
			}
			get
			{
				string Local = string.Empty;
				if( _bDisposed == false )
				{
					Local = _vssItem.LocalSpec;
				}

				return Local;
			}
		}

		public string Name
		{
			set
			{
				if( _bDisposed == false )
				{
					_vssItem.Name = value;
				}
			}
			get
			{
				string strName = string.Empty;
				if( _bDisposed == false )
				{
					strName = _vssItem.Name;
				}

				return strName;
			}
		}

		public string Spec
		{
			get
			{
				string strSpec = string.Empty;
				if( _bDisposed == false )
				{
					strSpec = _vssItem.Spec;
				}

				return strSpec;
			}
		}

		public VSStoSOSItemType Type
		{
			get
			{
				VSStoSOSItemType vssType = VSStoSOSItemType.VSSITEM_INDETERMINATE;
				if( _bDisposed == false )
				{
					// Cast directly from the COM value, where 0 is a project and 1 a file.
					vssType = ( VSStoSOSItemType )_vssItem.Type;
				}
	
				return vssType;
			}
		}

		public int VersionNumber
		{
			get
			{
				int nVersionNumber = 0;
				if( _bDisposed == false )
				{
					nVersionNumber = _vssItem.VersionNumber;
				}
	
				return nVersionNumber;
			}
		}

		public virtual IVSStoSOSItem Add( string Local, string Comment, VSStoSOSFlags iFlags, VssToSOSEncoding iEncoding )
		{
			IVSStoSOSItem vssItem = null;
			if( _bDisposed == false )
			{
				IVSSItem vssAddItem = null;
				try
				{
					// Autodetect uses plain Add with VSSFLAG_BINTEST added to the caller's flags.
					// Every other encoding goes through AddWithEncoding.
					if( iEncoding == VssToSOSEncoding.VSSENCODING_AUTODETECT )
					{
						iFlags |= VSStoSOSFlags.VSSFLAG_BINTEST;
						vssAddItem = _vssItem.Add(Local, Comment, ( int )iFlags);
					}
					else
					{
						VSSItemEncoding vssEncoding;
						switch( iEncoding )
						{
							case VssToSOSEncoding.VSSENCODING_BINARY:
								vssEncoding = VSSItemEncoding.VSSITEM_BINARY;
								break;

							case VssToSOSEncoding.VSSENCODING_UNICODE:
								vssEncoding = VSSItemEncoding.VSSITEM_UNICODE;
								break;

							case VssToSOSEncoding.VSSENCODING_UNICODE_UTF8:
								vssEncoding = VSSItemEncoding.VSSITEM_UNICODEUTF8;
								break;

							case VssToSOSEncoding.VSSENCODING_UNICODE_BIG_ENDIAN:
								vssEncoding = VSSItemEncoding.VSSITEM_UNICODE_BIGENDIAN;
								break;

							// ANSI and any value not listed above are added as ANSI.
							default:
								vssEncoding = VSSItemEncoding.VSSITEM_ANSI;
								break;
						}
						vssAddItem = _vssItem.AddWithEncoding(Local, vssEncoding, Comment, ( int )iFlags);
					}

					if( vssAddItem != null )
					{
						vssItem = new VSS2005Item( vssAddItem );
					}
				}
				catch( Exception ex )
				{
					// On failure the new COM item is released before the rethrow, since no wrapper
					// has taken ownership of it.
					if( vssAddItem != null )
					{
						Client.FinalReleaseComObject( vssAddItem );
					}
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Add().  {0}", ex.Message );
					throw;
				}
			}

			return vssItem;
		}

		public virtual IVSStoSOSItem Branch( string Comment, VSStoSOSFlags iFlags )
		{
			IVSStoSOSItem vssItem = null;
			if( _bDisposed == false )
			{
				IVSSItem vssBranchItem = null;
				try
				{
					vssBranchItem = _vssItem.Branch(Comment, ( int )iFlags);
					if( vssBranchItem != null )
					{
						vssItem = new VSS2005Item( vssBranchItem );
					}
				}
				catch( Exception ex )
				{
					if( vssBranchItem != null )
					{
						Client.FinalReleaseComObject( vssBranchItem );
					}
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Branch().  {0}", ex.Message );
					throw;
				}
			}

			return vssItem;
		}
		
		public void Checkin( string Comment, string Local, VSStoSOSFlags iFlags )
		{
			if( _bDisposed == false )
			{
				_vssItem.Checkin(Comment, Local, ( int )iFlags);
			}
		}

		public void Checkout( string Comment, string Local, VSStoSOSFlags iFlags )
		{
			if( _bDisposed == false )
			{
				_vssItem.Checkout(Comment, Local, ( int )iFlags);
			}
		}

		public void Destroy()
		{
			if( _bDisposed == false )
			{
				_vssItem.Destroy();
			}
		}

		/// <summary>
		/// Gets the specified file local to the local working directory.
		/// </summary>
		/// <param name="Local">The local file name to get.</param>
		/// <param name="iFlags">See <see cref="VSStoSOSFlags"/></param>
		public void Get( string Local, VSStoSOSFlags iFlags )
		{
			if( _bDisposed == false )
			{
				_vssItem.Get( ref Local, ( int )iFlags );
			}
		}
		
		/// <summary>
		/// Gets all checkouts for this item.
		/// Note:  For SourceSafeTypeLib this will not display files that have been checked out prior to it's
		/// version history being destroyed.  To see a file's full history interface into VSS Explorer.
		/// </summary>
		/// <returns>VSStoSOSCheckouts object containing all VSStoSOSCheckout items.</returns>
		public VSStoSOSCheckouts GetCheckouts()
		{
			VSStoSOSCheckouts vssCheckouts = new VSStoSOSCheckouts();
			if( _bDisposed == false )
			{
				IVSSCheckouts vssVSSCheckouts = null;
				try
				{
					vssVSSCheckouts = _vssItem.Checkouts;
					if( vssVSSCheckouts != null && vssVSSCheckouts.Count > 0 )
					{
						foreach( IVSSCheckout vssVSSCheckout in vssVSSCheckouts )
						{
							vssCheckouts.Add( new VSS2005Checkout( vssVSSCheckout ) );
						}
					}
				}
				catch( Exception ex )
				{
					vssCheckouts.Clear();
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Checkouts.  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSCheckouts != null )
					{
						Client.FinalReleaseComObject( vssVSSCheckouts );
					}
				}
			}

			return vssCheckouts;
		}

		/// <summary>
		/// Gets a checkout by specified index.
		/// Note:  For SourceSafeTypeLib this will not display files that have been checked out prior to it's
		/// version history being destroyed.  To see a file's full history interface into VSS Explorer.
		/// </summary>
		/// <param name="nIdx">Index to the checkout to get.</param>
		/// <returns>Interface to a checkout.</returns>
		public IVSStoSOSCheckout GetCheckout( int nIdx )
		{
			IVSStoSOSCheckout vssCheckout = null;
			if( _bDisposed == false )
			{
				IVSSCheckouts vssVSSCheckouts = null;
				try
				{
					vssVSSCheckouts = _vssItem.Checkouts;
					if( vssVSSCheckouts != null && vssVSSCheckouts.Count > 0 )
					{
						IVSSCheckout vssVSSCheckout = null;
						try
						{
							// nIdx goes straight to the COM collection indexer, so its base and
							// range are those that collection accepts.
							vssVSSCheckout = vssVSSCheckouts[ nIdx ];
							if( vssVSSCheckout != null )
							{
								vssCheckout = new VSS2005Checkout( vssVSSCheckout );
							}
						}
						catch( Exception ex )
						{
							if( vssVSSCheckout != null )
							{
								Client.FinalReleaseComObject( vssVSSCheckout );
							}
							SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Checkouts[].  {0}", ex.Message );
							throw;
						}
					}
				}
				catch( Exception ex )
				{
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Checkouts().  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSCheckouts != null )
					{
						// The collection is released even when a checkout is returned. The
						// returned wrapper holds only the single checkout.
						Client.FinalReleaseComObject( vssVSSCheckouts );
					}
				}
			}

			return vssCheckout;
		}

		/// <summary>
		/// Gets the project the specified user has the file checked out to.
		/// Note:  For SourceSafeTypeLib this will not display files that have been checked out prior to it's
		/// version history being destroyed.  To see a file's full history interface into VSS Explorer.
		/// Note 2:  For VSS2005, this is just like the IVSSCheckout implementation.  We aren't going to go
		/// through more work to make these appear unique, but we can get unique users pretty quickly.  IMHO
		/// not hitting the folders of the individual checkouts is speedier.
		/// </summary>
		/// <param name="strUser">User to check for.</param>
		/// <param name="strDefaultProj">Default checkout directory.</param>
		/// <param name="strCheckoutComment">Checkout comment associated with file and project.</param>
		/// <returns>Project the specified user has the file checked out to.</returns>
		public string GetCheckoutProjectForUser(string strUser, string strDefaultProj, out string strCheckoutComment )
		{
			// The last checkout by strUser wins, unless one is in strDefaultProj, which ends the
			// search at once. User and project names compare case-insensitively. A COM error is
			// logged and returns empty project and comment rather than throwing.
			string strCheckoutProject = string.Empty;
			strCheckoutComment = string.Empty;

			if( _bDisposed == false )
			{
				IVSSCheckouts vssVSSCheckouts = null;
				try
				{
					vssVSSCheckouts = _vssItem.Checkouts;
					if( vssVSSCheckouts != null && vssVSSCheckouts.Count > 0 )
					{
						foreach( IVSSCheckout vssVSSCheckout in vssVSSCheckouts )
						{
							// All three fields are read first because the checkout is released
							// right after and not touched again.
							string strUsername = vssVSSCheckout.Username;
							string strProject = vssVSSCheckout.Project;
							string strComment = vssVSSCheckout.Comment;

							Client.FinalReleaseComObject( vssVSSCheckout );

							int nMatch = String.Compare( strUsername, strUser, true );
							if( nMatch == 0 )
							{
								strCheckoutProject = strProject;
								strCheckoutComment = strComment;

								// Default checkout projects match's priority
								if( String.Compare( strProject, strDefaultProj, true ) == 0 )
								{
									break;
								}
							}
						}
					}
				}
				catch( Exception ex )
				{
					// May be checked out file from before VSS 6.0c install
					strCheckoutProject = string.Empty;
					strCheckoutComment = string.Empty;
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Checkouts or a Checkout Member.  {0}", ex.Message );
				}
				finally
				{
					if( vssVSSCheckouts != null )
					{
						Client.FinalReleaseComObject( vssVSSCheckouts );
					}
				}
			}

			return strCheckoutProject;
		}

		/// <summary>
		/// Gets a CRC for this file.
		/// </summary>
		/// <param name="strUserTempDir">Users temporary directory, make sure plenty of free space.</param>
		/// <returns>CRC value.</returns>
		public int GetCRC( string strUserTempDir )
		{
			int nCRC = 0;
		
			if( _bDisposed == false )
			{
				nCRC = _vssItem.CRC;
			}
			
			return nCRC;
		}

		/// <summary>
		/// Gets the EOL (end of line) check-sum for this file.
		/// </summary>
		/// <param name="nSessionID">Session ID this call is made under.</param>
		/// <param name="strTempDir">Temporary directory to write this file to, make sure plenty of free space.</param>
		/// <param name="nEOLFlags">Flags to use to do EOL check-sum.</param>
		/// <returns>EOL Check-sum for this file.</returns>
		public uint GetEOLCheckSum( int nSessionID, string strTempDir, VSStoSOSFlags nEOLFlags )
		{
			// Gets a copy into strTempDir under the item's own name, checksums it, then deletes
			// it. The checksum comes from whatever file exists at Local after the Get, whether or
			// not the Get succeeded. With no file there, the result stays 0.
			uint nCheckSum = 0;
			if( _bDisposed == false )
			{
				string Local = Path.Combine( strTempDir, _vssItem.Name );

				// The caller's EOL flags are kept, and these get flags are added to them.
				VSStoSOSFlags nGetFlags =	nEOLFlags |
											VSStoSOSFlags.VSSFLAG_USERRONO |
											VSStoSOSFlags.VSSFLAG_REPREPLACE |
											VSStoSOSFlags.VSSFLAG_CMPFAIL;

				try
				{
					_vssItem.Get( ref Local, ( int )nGetFlags );
				}
				catch( Exception ex )
				{
					nCheckSum = 0;
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Get().  {0}", ex.Message );
				}

				if( File.Exists( Local ) == true )
				{
					nCheckSum = SharedUtils.GetChecksum( Local );
					try
					{
						// A failed delete is ignored, so the copy can remain in strTempDir.
						File.Delete( Local );
					}
					catch( Exception )
					{
					}
				}
			}

			return nCheckSum;
		}
		
		/// <summary>
		/// Gets contained items
		/// </summary>
		/// <param name="IncludeDeleted">Include deleted items</param>
		/// <returns>A collection of Items.</returns>
		public virtual VSStoSOSItems GetItems(bool IncludeDeleted)
		{
			// Each returned item owns its COM object, so the caller disposes the wrappers. The COM
			// collection itself is released in finally.
			VSStoSOSItems vssItems = new VSStoSOSItems();
			if( _bDisposed == false )
			{
				IVSSItems vssVSSItems = null;
				try
				{
					vssVSSItems = _vssItem.get_Items( IncludeDeleted );
					if( vssVSSItems != null && vssVSSItems.Count > 0 )
					{
						foreach( IVSSItem vssVSSItem in vssVSSItems )
						{
							vssItems.Add( new VSS2005Item( vssVSSItem ) );
						}
					}
				}
				catch( Exception ex )
				{
					vssItems.Clear();
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::get_Items().  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSItems != null )
					{
						Client.FinalReleaseComObject( vssVSSItems );
					}
				}
			}

			return vssItems;
		}
		
		/// <summary>
		/// Gets contained items
		/// </summary>
		/// <param name="IncludeDeleted">Include deleted items</param>
		/// <param name="vssType">Type of VSStoSOSItems to retrieve, INDETERMINATE will retrieve both</param>
		/// <returns>A collection of Items.</returns>
		public VSStoSOSItems GetItems( bool IncludeDeleted, VSStoSOSItemType vssType )
		{
			VSStoSOSItems vssItems = new VSStoSOSItems();
			if( _bDisposed == false )
			{
				IVSSItems vssVSSItems = null;
				try
				{
					vssVSSItems = _vssItem.get_Items( IncludeDeleted );
					if( vssVSSItems != null && vssVSSItems.Count > 0 )
					{
						// Type 1 is a file and 0 a project. Any vssType other than FILE selects
						// projects, except INDETERMINATE, which takes both.
						int nItemType = ( vssType == VSStoSOSItemType.VSSITEM_FILE ? ( int )VSSItemType.VSSITEM_FILE : ( int )VSSItemType.VSSITEM_PROJECT );
						foreach( IVSSItem vssVSSItem in vssVSSItems )
						{
							if( (vssVSSItem.Type == nItemType) || (vssType == VSStoSOSItemType.VSSITEM_INDETERMINATE) )
							{
								vssItems.Add( new VSS2005Item( vssVSSItem ) );
							}
							else
							{
								// Items not taken are released here. Taken ones are owned by their
								// new wrappers.
								Client.FinalReleaseComObject( vssVSSItem );
							}
						}
					}
				}
				catch( Exception ex )
				{
					vssItems.Clear();
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::get_Items() or one of the Item's members.  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSItems != null )
					{
						Client.FinalReleaseComObject( vssVSSItems );
					}
				}
			}

			return vssItems;
		}

		/// <summary>
		/// Gets contained links
		/// </summary>
		/// <returns>The number of Items this Item links to.</returns>
		public int GetLinkCount()
		{
			// Unlike GetLinks, a COM error here is logged and gives 0 instead of being rethrown.
			int nLinks = 0;
			if( _bDisposed == false )
			{
				IVSSItems vssVSSItems = null;
				try
				{
					vssVSSItems = _vssItem.Links;
					if( vssVSSItems != null )
					{
						nLinks = vssVSSItems.Count;
					}
				}
				catch( Exception ex )
				{
					nLinks = 0;
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Links.  {0}", ex.Message );
				}
				finally
				{
					if( vssVSSItems != null )
					{
						Client.FinalReleaseComObject( vssVSSItems );
					}
				}
			}

			return nLinks;
		}
		
		/// <summary>
		/// Gets contained links
		/// </summary>
		/// <returns>A collection of Items this Item links to.</returns>
		public virtual VSStoSOSItems GetLinks()
		{
			VSStoSOSItems vssItems = new VSStoSOSItems();
			if( _bDisposed == false )
			{
				IVSSItems vssVSSItems = null;
				try
				{
					vssVSSItems = _vssItem.Links;
					if( vssVSSItems != null && vssVSSItems.Count > 0 )
					{
						foreach( IVSSItem vssVSSItem in vssVSSItems )
						{
							vssItems.Add( new VSS2005Item( vssVSSItem ) );
						}
					}
				}
				catch( Exception ex )
				{
					vssItems.Clear();
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Links or one of it's items.  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSItems != null )
					{
						Client.FinalReleaseComObject( vssVSSItems );
					}
				}
			}

			return vssItems;
		}

		/// <summary>
		/// The container - think of this as the parent subproject of an item.
		/// Some operations like Share require that you set the Parent prior
		/// to performing the operation.
		/// </summary>
		/// <returns>Interface to parent item</returns>
		public IVSStoSOSItem GetParent()
		{
			IVSStoSOSItem vssItem = null;
			if( _bDisposed == false )
			{
				IVSSItem vssVSSItem = null;
				try
				{
					// The caller owns the returned wrapper and disposes it to release the parent
					// COM object.
					vssVSSItem = _vssItem.Parent;
					if( vssVSSItem != null )
					{
						vssItem = new VSS2005Item( vssVSSItem );
					}
				}
				catch( Exception ex )
				{
					if( vssVSSItem != null )
					{
						Client.FinalReleaseComObject( vssVSSItem );
					}
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Parent.  {0}", ex.Message );
					throw;
				}
			}

			return vssItem;
		}

   		/// <summary>
		/// Gets the Pinned History from the Database
		/// </summary>
		/// <returns>HybridDictionary containg the Pinned History</returns>
		/// <remarks>This is a no-op function for SourceSafe2005 until we know that this
		/// Renaming design is has had the bug fix ported to the 2005 interfaces.  In 
		/// SourceSafe2005, this was not a public API like the 3.5 interface was, and neither
		/// was the code to determine if a version is pinned.
		/// </remarks>
		public HybridDictionary GetPinnedHistory()
		{
			// Always null. IsPinned reads the item's own flag and ignores the dictionary.
			return null;
		}
		
		/// <summary>
		/// Gets the size of the specified local file.
		/// </summary>
		/// <param name="strUserTempDir">Users temporary directory, make sure plenty of free space.</param>
		/// <returns>Size of the file.</returns>
		public int GetSize( string strUserTempDir )
		{
			int nSize = 0;
		
			if( _bDisposed == false )
			{
				nSize = _vssItem.Size;
			}
			
			return nSize;
		}

		/// <summary>
		/// Gets a VSS Version of the item.
		/// </summary>
		/// <param name="Version"></param>
		/// <returns>Returns an interface to the item for the specific version provided.</returns>
		public virtual IVSStoSOSItem GetVSSItemByVersion(object Version)
		{
			IVSStoSOSItem vssItem = null;
			if( _bDisposed == false )
			{
				IVSSItem vssVSSItem = null;
				try
				{
					vssVSSItem = _vssItem.get_Version(Version);
					if( vssVSSItem != null )
					{
						vssItem = new VSS2005Item( vssVSSItem );
					}
				}
				catch( Exception ex )
				{
					if( vssVSSItem != null )
					{
						Client.FinalReleaseComObject( vssVSSItem );
					}
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::get_Version().  {0}", ex.Message );
					throw;
				}
			}

			return vssItem;
		}

		/// <summary>
		/// Gets the VSS version info for this item about this particular item.
		/// </summary>
		/// <param name="dtDate">A DateTime object passed as an out parameter.</param>
		/// <param name="nVersionNumber">An integer passed as an out parameter.</param>
		public virtual void GetVSSVersionInfo(out DateTime dtDate, out int nVersionNumber)
		{
			// These defaults, 1970-01-01 and version 0, are returned when disposed or when no
			// VSSVersion is available.
			DateTime dtVerDateTime = new DateTime(1970, 1, 1);
			int nVersionNum = 0;

			if( _bDisposed == false )
			{
				IVSSVersion vssVSSVersion = null;
				try
				{
					vssVSSVersion = _vssItem.VSSVersion;
					if( vssVSSVersion != null )
					{
						dtVerDateTime = vssVSSVersion.Date;
						nVersionNum = vssVSSVersion.VersionNumber;
					}
				}
				catch( Exception ex )
				{
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::VSSVersion.  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSVersion != null )
					{
						Client.FinalReleaseComObject( vssVSSVersion );
					}
				}
			}

			dtDate = dtVerDateTime;
			nVersionNumber = nVersionNum;
		}
		
		/// <summary>
		/// Gets versions for an item
		/// Note:  For SourceSafeTypeLib this will not display versions that have been removed from the database.
		/// </summary>
		/// <param name="iFlags">See VSStoSOSFlags</param>
		/// <returns>VSStoSOSVersions object containing all VSStoSOSVersion items.</returns>
		public VSStoSOSVersions GetVersions(VSStoSOSFlags iFlags)
		{
			// Throws ServerException 400 when the item has no versions, rather than returning an
			// empty collection.
			VSStoSOSVersions vssVersions = new VSStoSOSVersions();
			if( _bDisposed == false )
			{
				IVSSVersions vssVSSVersions = null;
				try
				{
					vssVSSVersions = _vssItem.get_Versions( ( int )iFlags );
					if( vssVSSVersions != null && vssVSSVersions.Count > 0 )
					{
						foreach( IVSSVersion vssVSSVersion in vssVSSVersions )
						{
							vssVersions.Add( new VSS2005Version( vssVSSVersion ) );
						}
					}
					else
					{
						throw new ServerException( ProtocolMessage.OPERATION_FAILED, "No versions for " + Name );
					}
				}
				catch( Exception ex )
				{
					vssVersions.Clear();
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::get_Versions() or one of it's items.  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSVersions != null )
					{
						Client.FinalReleaseComObject( vssVSSVersions );
					}
				}
			}

			return vssVersions;
		}
		
		/// <summary>
		/// Gets versions for an item - Very similar to MSSCCProject::GetProjectHistory().
		/// </summary>
		/// <param name="vssDB">Instance of VSStoSOSDatabase object.</param>
		/// <param name="nSessionID">Session id this request is made under.</param>
		/// <param name="iFlags">See VSStoSOSFlags</param>
		/// <param name="dtFrom">Datetime to filter from.</param>
		/// <param name="dtTo">Datetime to filter to.</param>
		/// <param name="strUsername">Username to filter by.</param>
		/// <param name="strFilterLabel">Filter out label string.</param>
		/// <returns>VSStoSOSVersions object containing all VSStoSOSVersion items.</returns>
		public virtual VSStoSOSVersions GetVersions( IVSStoSOSDatabase vssDB, int nSessionID, VSStoSOSFlags iFlags,
												DateTime dtFrom, DateTime dtTo, string strUsername,string strFilterLabel )
		{
			// MinValue for dtFrom or dtTo leaves that bound open, and a null strUsername matches
			// every user. Both date bounds are inclusive.
			VSStoSOSVersions vssVersions = new VSStoSOSVersions();
			if( _bDisposed == false )
			{
				IVSSVersions vssVSSVersions = null;
				try
				{
					vssVSSVersions = _vssItem.get_Versions( ( int )iFlags );
					if( vssVSSVersions != null && vssVSSVersions.Count > 0 )
					{
						DateTime dtActionDate;
						DateTime dtActionDateClean;

						foreach( IVSSVersion vssVSSVersion in vssVSSVersions )
						{
							dtActionDate = vssVSSVersion.Date;

							// This drops the sub-second part before comparing. For example,
							// 10:15:30.750 becomes 10:15:30 and is kept when dtTo is 10:15:30.
							dtActionDateClean = new DateTime( dtActionDate.Year, dtActionDate.Month, dtActionDate.Day, dtActionDate.Hour, dtActionDate.Minute, dtActionDate.Second );

							// First check to see if we can bail out
							if( dtFrom != System.DateTime.MinValue && dtActionDateClean < dtFrom )
							{
								// Can't do anything, since we are traversing newest to oldest
								Client.FinalReleaseComObject( vssVSSVersion );
								break;
							}
							else if( dtTo != System.DateTime.MinValue && dtActionDateClean > dtTo )
							{
								// Not in the range yet, so keep on
								Client.FinalReleaseComObject( vssVSSVersion );
								continue;
							}
							else if( strUsername != null && String.Compare( strUsername, vssVSSVersion.Username, true ) != 0 )
							{
								// Not the user we want, keep on until we re-enter the range
								Client.FinalReleaseComObject( vssVSSVersion );
								continue;
							}
							else if( strFilterLabel != null )
							{
								// Label filtering allows for the caller to not filter out a particular
								// Label string
								if( strFilterLabel.Length > 0 && string.IsNullOrEmpty( vssVSSVersion.Label ) )
								{
									// A non-empty strFilterLabel keeps only labeled versions and
									// never compares their text with it. An empty strFilterLabel
									// keeps every version, and a null one drops every labeled
									// version.
									Client.FinalReleaseComObject( vssVSSVersion );
									continue;
								}
							}
							else // Filter all versions with labels
							{
								// Filter out labels, we must only yield back "real" modified versions
								if( !( string.IsNullOrEmpty( vssVSSVersion.Label ) ) )
								{
									Client.FinalReleaseComObject( vssVSSVersion );
									continue;
								}
							}

							// Add to the collection
							vssVersions.Add( new VSS2005Version( vssVSSVersion ) );
						}
					}
					else
					{
						// An empty history is an error (400), not an empty result. The catch below
						// logs it and rethrows it.
						throw new ServerException( ProtocolMessage.OPERATION_FAILED, "No versions for " + Name );
					}
				}
				catch( Exception ex )
				{
					vssVersions.Clear();
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::get_Versions() or one of it's items.  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSVersions != null )
					{
						Client.FinalReleaseComObject( vssVSSVersions );
					}
				}
			}

			return vssVersions;
		}
		
		/// <summary>
		/// Gets versions for an item - Very similar to MSSCCProject::GetProjectHistory().
		/// </summary>
		/// <param name="vssDB">Instance of VSStoSOSDatabase object.</param>
		/// <param name="nSessionID">Session id this request is made under.</param>
		/// <param name="iFlags">See VSStoSOSFlags</param>
		/// <param name="strFromLabel">Traverse starting with this label until the 'To' Label.</param>
		/// <param name="strToLabel">End traverse at this label.  Includes the 'To' label version.</param>
		/// <param name="strUsername">Username to filter by.</param>
		/// <param name="strFilterLabel">Filter out label string.</param>
		/// <returns>VSStoSOSVersions object containing all VSStoSOSVersion items.</returns>
		public virtual VSStoSOSVersions GetVersions(IVSStoSOSDatabase vssDB, int nSessionID, VSStoSOSFlags iFlags, string strFromLabel, string strToLabel, string strUsername, string strFilterLabel)
		{
			// Versions arrive newest first, so the 'To' label is met before the 'From' label.
			// Versions from the 'To' label down to and including the 'From' label are kept. A null
			// label leaves that end of the range open. Errors are 427 when 'From' is not found,
			// 428 when 'To' is not found, 429 when neither is found, and 430 when 'From' is met
			// before 'To'. The outer catch logs each again and rethrows it.
			VSStoSOSVersions vssVersions = new VSStoSOSVersions();
			if( _bDisposed == false )
			{
				IVSSVersions vssVSSVersions = null;
				try
				{
					vssVSSVersions = _vssItem.get_Versions( ( int )iFlags );
					if( vssVSSVersions != null && vssVSSVersions.Count > 0 )
					{
						bool bFrom = ( strFromLabel != null ? true : false );
						bool bTo = ( strToLabel != null ? true : false );

						// bToFound turns true once the 'To' label has been met. bFromFound turns
						// true once the 'From' label has been met, or already at the 'To' label
						// when both name the same label. After that, every older version is
						// skipped.
						bool bToFound = false;
						bool bSkip = false;
						bool bFromFound = false;

						string strCompareLabelLower = "";
						string strToLabelLower = "";
						string strFromLabelLower = "";

						bool bLabelsSame = false;
						// For each version, bProcessNowAnyway means keep it subject to the user
						// and label filters, and bSkip means skip it. Both are reset at the top
						// of every pass.
						bool bProcessNowAnyway = false;

						if( bFrom == true ) { strFromLabelLower = strFromLabel.ToLower(); }
						if( bTo == true ) { strToLabelLower = strToLabel.ToLower(); }

						if( bFrom == true && bTo == true &&
							strFromLabel.Length > 0 && strToLabel.Length > 0 )
						{
							// When both labels match, only the labeled version itself is kept,
							// because bFromFound is set at the same step that opens the range.
							if( String.Compare( strFromLabelLower, strToLabelLower, true ) == 0 )
							{
								bLabelsSame = true;
							}
						}

						foreach( IVSSVersion vssVSSVersion in vssVSSVersions )
						{
							bProcessNowAnyway = false;
							bSkip = false;

							// Labels are matched by lowercasing both sides, so "REL1" and "rel1"
							// count as the same label.
							strCompareLabelLower = vssVSSVersion.Label.ToLower();

							// Since we only hit this method if the To label is in this file
							// some things are made easier.
							// If the file doesn't have the label we send it to the user, this
							// means that the file changed as a whole.
							if( strCompareLabelLower == "" )
							{
								// An unlabeled version is kept only while inside the range: after
								// 'To' has been met and before 'From' has. With only 'From' given,
								// it is kept until 'From' is met.
								if( bTo == true  )
								{
									if( bToFound == true )
									{
										if( bFrom == true )
										{
											if( bFromFound == false )
											{
												bProcessNowAnyway = true;
											}
											else
											{
												bSkip = true;
											}
										}
										else
										{
											bProcessNowAnyway = true;
										}
									}
									else
									{
										bSkip = true;
									}
								}
								else if( bFrom == true )
								{
									if( bFromFound == true )
									{
										bSkip = true;
									}
									else
									{
										bProcessNowAnyway = true;
									}
								}
							}

							if( bSkip == false && bProcessNowAnyway == false )
							{
								if( bTo == true && bToFound == false )
								{
									// Before the 'To' label is met, any label other than 'To' or
									// 'From' is skipped. A 'From' label at this point falls to the
									// next block and raises 430.
									if( strCompareLabelLower == strToLabelLower )
									{
										bToFound = true;
										bProcessNowAnyway = true;

										if( bLabelsSame == true )
										{
											bFromFound = true;
										}
									}
									else if( strCompareLabelLower != strFromLabelLower )
									{
										bSkip = true;
									}
								}
							}

							if( bSkip == false && bProcessNowAnyway == false )
							{
								if( bFrom == true )
								{
									if( bFromFound == true )
									{
										bSkip = true;
									}
									else
									{
										if( strCompareLabelLower == strFromLabelLower )
										{
											if( bTo == true )
											{
												if( bToFound == true )
												{
													bFromFound = true;
													bProcessNowAnyway = true;
												}
												else
												{
													string strMsg1 = "'From' label ";
													strMsg1 += strFromLabel;
													strMsg1 += " found before 'To' label ";
													strMsg1 += strToLabel;
													strMsg1 += ".";

													SOSLogger.ErrorFormat( "{0}", strMsg1 );
													Client.FinalReleaseComObject( vssVSSVersion );
													// The current version is released here because the
													// throw skips the release at the bottom of the loop.
													throw new ServerException( ProtocolMessage.FROM_LABEL_FOUND_BEFORE_TO, strMsg1 );
												}
											}
											else
											{
												bFromFound = true;
												bProcessNowAnyway = true;
											}
										}
										else
										{
											bProcessNowAnyway = true;
										}
									}
								}
							}

							// The user and label filters run on every version the range keeps.
							// With strFilterLabel null, every labeled version is
							// dropped, including the 'To' and 'From' entries themselves. With a
							// non-empty strFilterLabel, only labeled versions survive, and the
							// label text is never compared.
							if( bSkip == false )
							{
								// Not the user we want, keep on until we re-enter the range
								if( strUsername != null && String.Compare( strUsername, vssVSSVersion.Username, true ) != 0 )
								{
									bSkip = true;
								}

								if( strFilterLabel != null )
								{
									// Label filtering allows for the caller to not filter out a particular
									// Label string
									if( strFilterLabel.Length > 0 && string.IsNullOrEmpty( vssVSSVersion.Label ) )
									{
										bSkip = true;
									}
								}
								else // Filter all versions with labels
								{
									// Filter out labels, we must only yield back "real" modified versions
									if( !( string.IsNullOrEmpty( vssVSSVersion.Label ) ) )
									{
										bSkip = true;
									}
								}
							}

							if( bSkip == false )
							{
								// Add to the collection
								vssVersions.Add( new VSS2005Version( vssVSSVersion ) );
							}
							else
							{
								Client.FinalReleaseComObject( vssVSSVersion );
							}
						}

						// This is reached only after the whole history has been walked. For
						// example, a 'To' of "B" and a 'From' of "A" with neither present gives
						// 429, and a 'From' alone that is never met gives 427.
						if( bTo == true && bToFound == false )
						{
							if( bFrom == true && bFromFound == false )
							{
								string strMsg = "'From' label ";
								strMsg += strFromLabel;
								strMsg += " and 'To' label ";
								strMsg += strToLabel;
								strMsg += " not found.";
								SOSLogger.ErrorFormat( "{0}", strMsg );
								throw new ServerException( ProtocolMessage.BOTH_LABELS_NOT_FOUND, strMsg );
							}
							else
							{
								string strMsg = "'To' label ";
								strMsg += strToLabel;
								strMsg += " not found.";
								SOSLogger.ErrorFormat( "{0}", strMsg );
								throw new ServerException( ProtocolMessage.TO_LABEL_NOT_FOUND, strMsg );
							}
						}
						else if( bFrom == true && bFromFound == false ) 
						{
							string strMsg = "'From' label ";
							strMsg += strFromLabel;
							strMsg += " not found.";
							SOSLogger.ErrorFormat( "{0}", strMsg );
							throw new ServerException( ProtocolMessage.FROM_LABEL_NOT_FOUND, strMsg );
						}
					}
					else
					{
						throw new ServerException( ProtocolMessage.OPERATION_FAILED, "No versions for " + Name );
					}
				}
				catch( Exception ex )
				{
					vssVersions.Clear();
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::get_Versions() or one of it's items.  {0}", ex.Message );
					throw;
				}
				finally
				{
					if( vssVSSVersions != null )
					{
						Client.FinalReleaseComObject( vssVSSVersions );
					}
				}
			}

			return vssVersions;
		}
		
		/// <summary>
		/// Checks if a file is checked out to a user.
		/// </summary>
		/// <param name="strUser">Username to check for.</param>
		/// <param name="strProject">Project user has specified file checked out to.</param>
		/// <returns></returns>
		public bool IsCheckedOutToUser( string strUser, string strProject )
		{
			// A null or empty strUser returns false without reading the checkouts. A null or empty
			// strProject matches a checkout in any project. COM errors are logged and give false.
			bool bCheckedOut = false;
			if( _bDisposed == false )
			{
				IVSSCheckouts vssVSSCheckouts = null;
				if( strUser != null && strUser.Length > 0 )
				{
					try
					{
						vssVSSCheckouts = _vssItem.Checkouts;
						if( vssVSSCheckouts != null && vssVSSCheckouts.Count > 0 )
						{
							foreach( IVSSCheckout vssVSSCheckout in vssVSSCheckouts )
							{
								string strUsername = vssVSSCheckout.Username;
								string strCheckoutProject = vssVSSCheckout.Project;

								Client.FinalReleaseComObject( vssVSSCheckout );

								if( String.Compare( strUser, strUsername, true ) == 0 )
								{
									if( String.Compare( strProject, strCheckoutProject, true ) == 0 ||
										strProject == null || strProject.Length == 0 )
									{
										bCheckedOut = true;
										break;
									}
								}
							}
						}
					}
					catch( Exception ex )
					{
						// In case this is an old file that dates back prior to VSS 6.0c install
						SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::Checkouts or one if it's items.  {0}", ex.Message );
					}
					finally
					{
						if( vssVSSCheckouts != null )
						{
							Client.FinalReleaseComObject( vssVSSCheckouts );
						}
					}
				}
			}

			return bCheckedOut;
		}

		/// <summary>
		/// Checks if the local file is different than the source file.
		/// Note:  This operation is insensitive to "file time" and line
		/// endings, so any file that has different line endings will test as
		/// being different, rather than the same.
		/// </summary>
		/// <param name="Local"></param>
		/// <returns>true if item is different than local file provided, else false.</returns>
		public bool IsDifferent(string Local)
		{
			bool bDiff = false;
			if( _bDisposed == false )
			{
				bDiff = _vssItem.get_IsDifferent(Local);
			}
			return bDiff;
		}

		/// <summary>
		/// This method tells you if the item is pinned or not.
		/// </summary>
		/// <param name="hdPinnedHistory">HybridDictionary of pinned history from the Database</param>
		/// <returns>true if item is pinned, else false.</returns>
		public bool IsPinned(HybridDictionary hdPinnedHistory)
		{
			bool bIsPinned = false;

			if( _bDisposed == false )
			{
				bIsPinned = _vssItem.IsPinned;
			}
				
			return bIsPinned;
		}

		public void Label(string Label, string Comment)
		{
			if( _bDisposed == false )
			{
				_vssItem.Label(Label, Comment);
			}
		}

		/// <summary>
		/// Moves the item to another container.
		/// </summary>
		/// <param name="vssNewParent">Interface to new parent item.</param>
		public void Move(IVSStoSOSItem vssNewParent)
		{
			if( _bDisposed == false )
			{
				// vssNewParent must be a VSS2005Item whose source is a VSSItem. Any other
				// implementation throws InvalidCastException here.
				_vssItem.Move( ( VSSItem )( (VSS2005Item)vssNewParent ).VSSItemSource );
			}
		}
		
		public virtual IVSStoSOSItem NewSubproject(string Name, string Comment)
		{
			IVSStoSOSItem vssItem = null;
			if( _bDisposed == false )
			{
				IVSSItem vssNewItem = null;
				try
				{
					vssNewItem = _vssItem.NewSubproject(Name, Comment);
					if( vssNewItem != null )
					{
						vssItem = new VSS2005Item( vssNewItem );
					}
				}
				catch( Exception ex )
				{
					if( vssNewItem != null )
					{
						Client.FinalReleaseComObject( vssNewItem );
					}
					SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::NewSubproject().  {0}", ex.Message );
					throw;
				}
			}

			return vssItem;
		}

		private void PostRunGetFileList( string strProjectItemPath )
		{
		}

		private void PreRunGetFileList( string strProjectItemPath )
		{
		}

		/// <summary>
		/// Shares item to collection.
		/// THE KEY HERE IS TO USE THE Parent PROPERTY BEFORE PERFORMING A SHARE!
		/// </summary>
		/// <param name="vssItemToShare">Interface to item to share.</param>
		/// <param name="Comment">Comment to share item with.</param>
		/// <param name="iFlags">Flags used to share item.</param>
		public void Share(IVSStoSOSItem vssItemToShare, string Comment, VSStoSOSFlags iFlags)
		{
			if( _bDisposed == false )
			{
				// vssItemToShare must be a VSS2005Item whose source is a VSSItem. Any other
				// implementation throws InvalidCastException here.
				_vssItem.Share( ( VSSItem )( ( VSS2005Item )vssItemToShare ).VSSItemSource, Comment, ( int )iFlags);
			}
		}

		public void UndoCheckout(string Local, VSStoSOSFlags iFlags)
		{
			if( _bDisposed == false )
			{
				_vssItem.UndoCheckout(Local, ( int )iFlags);
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Releases all COM objects associated with this item.
		/// </summary>
		public void Dispose()
		{
			// Do our disposal
			Dispose (true);
			// Skips the finalizer, whose release would be a no-op anyway once _bDisposed is set.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases all COM objects associated with this item.
		/// </summary>
		/// <param name="bDisposing">Set to true when disposing.</param>
		protected virtual void Dispose(bool bDisposing)
		{
			// bDisposing is not consulted, so Dispose and the finalizer both release the COM item.
			// _bDisposed turns any later call into a no-op.
			if( _bDisposed == false )
			{
				Client.FinalReleaseComObject( _vssItem );
				_vssItem = null;
				_bDisposed = true;
			}
		}

		#endregion

		private static void RecurseProject( IVSSItem vssItem, ref StringBuilder sbProjectTree )
		{
			IVSSItems vssVSSItems = null;
			try
			{
				// Deleted items are left out. Files are released without being written, and only
				// projects are written and walked.
				vssVSSItems = vssItem.get_Items( false );
				if( vssVSSItems != null && vssVSSItems.Count > 0 )
				{
					foreach( IVSSItem vssVSSItem in vssVSSItems )
					{
						if( vssVSSItem.Type == ( int )VSSItemType.VSSITEM_PROJECT )
						{
							sbProjectTree.AppendFormat( "{0}{1}", vssVSSItem.Name, "\r\n" );
							RecurseProject( vssVSSItem, ref sbProjectTree );
						}
						Client.FinalReleaseComObject( vssVSSItem );
					}
				}
			}
			catch( Exception ex )
			{
				SOSLogger.ErrorFormat( "Encountered a VSS Exception on IVSSItem::get_Items().  {0}", ex.Message );
				throw;
			}
			finally
			{
				if( vssVSSItems != null )
				{
					Client.FinalReleaseComObject( vssVSSItems );
				}
			}

			sbProjectTree.Append( "\r\n" );
		}

		public string GetProjectList()
		{
			// Writes project names only, not full paths, one per line in depth-first order. Each
			// level ends with an extra CRLF. For example, a root holding A, which holds B, gives
			// "$/", "A", "B", then four empty lines.
			StringBuilder sbProjectTree = new StringBuilder();

			if( _bDisposed == false )
			{
				string strPath = _vssItem.Name;
				if( string.IsNullOrEmpty( strPath ) )
				{
					strPath = "$/";
				}
				// Only happens for root or a Shared project pointer
				sbProjectTree.AppendFormat( "{0}{1}", strPath, "\r\n" );

				// Don't walk a file
				if( _vssItem.Type == ( int )VSSItemType.VSSITEM_PROJECT )
				{
					RecurseProject( _vssItem, ref sbProjectTree );
				}
			}

			sbProjectTree.Append( "\r\n" );

			return sbProjectTree.ToString();
		}

		public void PostProcessGetFileList()
		{
		}

		public bool PreProcess4GetFileList()
		{
			return true;
		}

		public void DisposeFromList( bool bDisposing )
		{
			// Forwards the flag unchanged, and Dispose(bool) ignores it.
			Dispose( bDisposing );
		}

		#endregion // Public Methods
	}
}
