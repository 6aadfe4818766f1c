using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using SourceSafe6TypeLib;

namespace ClassicService
{
   /// <summary> 
   /// Wrapper class based on the VSSItem COM object used by Visual Source Safe version 6.0.
   /// </summary>
   public class VSS6Item : IVSStoSOSItem, IDisposable
   {
      protected IVSSItem      _vssItem;                     /// the VSS item.
      protected bool          _bDisposed = false;           /// set when this class is disposed.
      /// <summary>
      /// Null outside a PreProcess4GetFileList / PostProcessGetFileList pair. Keys are upper-cased
      /// file names; values are counts of pins not offset by an unpin.
      /// </summary>
      private HybridDictionary _hdPinnedFiles = null;

      /// Parameter constructor.
      ///
      /// <param name="vss">The <see cref="IVSSItem" /> object to wrap.</param>
      public VSS6Item(IVSSItem vss)
      {
         // Null is rejected so that every member can use _vssItem without checking until the item
         // is disposed.
         if (vss == null)
         {
            throw new ArgumentException("The VSSItem argument cannot be null.");
         }

         _vssItem = vss;
      }
#region IVSStoSOSItem Members

      /// Destructor forces <see cref="IVSSItem" /> <see cref="Dispose()" />.
      ~VSS6Item()
      {
         // Passing false keeps the finalizer away from the managed pin dictionary. The COM item is
         // still released.
         Dispose(false);
      }

      /// Get the underlying VSSItem object.
      public IVSSItem VSSItemSource
      {
         get
         {
            return _vssItem;
         }
      }

      /// Encoding detection status (whether automatic detection is on or off).
      ///
      /// <remarks>This value *always* equals -1 for VSS 6.</remarks>
      public int AutoDetectEncoding
      {
            // Fixed at -1. Assignments are ignored.
            get {return -1;}
            set {}
      }

      /// Whether or not this *file* is a "binary" (non-text) file.
      public bool Binary
      {
         get
         {
            bool bReturn = false;
            // After disposal, members return defaults (false, empty, INDETERMINATE, 0) or do
            // nothing, rather than throwing.
            if (!_bDisposed)
            {
               bReturn = _vssItem.Binary;
            }
            return bReturn;
         }
         set
         {
            if (!_bDisposed)
            {
               _vssItem.Binary = value;
            }
         }
      }

      /// Whether or not this *file* or *project* has been deleted.
      public bool Deleted
      {
         get
         {
            bool bReturn = false;
            if (!_bDisposed)
            {
               bReturn = _vssItem.Deleted;
            }
            return bReturn;
         }
         set
         {
            if (!_bDisposed)
            {
               _vssItem.Deleted = value;
            }
         }
      }

      /// Text encoding mode for a file.
      public VssToSOSEncoding Encoding
      {
         get
         {
            VssToSOSEncoding iReturn = VssToSOSEncoding.VSSENCODING_ANSI;
            if (!_bDisposed)
            {
               // Only two values come back from the getter: BINARY or ANSI. AUTODETECT is never
               // reported.
               iReturn = (_vssItem.Binary) ? VssToSOSEncoding.VSSENCODING_BINARY : VssToSOSEncoding.VSSENCODING_ANSI;
            }
            return iReturn;
         }
         set
         {
            if (!_bDisposed)
            {
               if (VssToSOSEncoding.VSSENCODING_BINARY == value)
               {
                  _vssItem.Binary = true;
               }
               else if (VssToSOSEncoding.VSSENCODING_AUTODETECT != value)
               {
                  _vssItem.Binary = false;
               }
            }
         }
      }
      
      /// Check out status of the file.
      public VSStoSOSFileStatus IsCheckedOut
      {
         get
         {
            VSStoSOSFileStatus iStatus = VSStoSOSFileStatus.VSSFILE_INDETERMINATE;
            if (!_bDisposed)
            {
               iStatus = (VSStoSOSFileStatus) _vssItem.IsCheckedOut;
            }
            return iStatus;
         }
      }

      /// The local spec (path) to the file.
      public string LocalSpec
      {
         get
         {
            string strLocalSpec = String.Empty;
            if (!_bDisposed)
            {
               strLocalSpec = _vssItem.LocalSpec;
            }
            return strLocalSpec;
         }
         set
         {
            if (!_bDisposed)
            {
               _vssItem.LocalSpec = value;
            }
         }
      }
      
      /// Name of file or project.
      public string Name
      {
         get
         {
            string strName = String.Empty;
            if (!_bDisposed)
            {
               strName = _vssItem.Name;
            }
            return strName;
         }
         set
         {
            if (!_bDisposed)
            {
               _vssItem.Name = value;
            }
         }
      }

      /// VSS spec (path) to the file or project.
      public string Spec
      {
         get
         {
            string strSpec = String.Empty;
            if (!_bDisposed)
            {
               strSpec = _vssItem.Spec;
            }
            return strSpec;
         }
      }

      /// Item Type (File, Project)
      public VSStoSOSItemType Type
      {
         get
         {
            VSStoSOSItemType iType = VSStoSOSItemType.VSSITEM_INDETERMINATE;
            if (!_bDisposed)
            {
               iType = (VSStoSOSItemType)_vssItem.Type;
            }
            return iType;
         }
      }

      /// Version number for the file
      ///
      /// <returns>The version number or 0 if <see cref="VSS6Item" /> has been disposed.</returns>
      public int VersionNumber
      {
         get
         {
            int nVersion = 0;
            if (!_bDisposed)
            {
               nVersion = _vssItem.VersionNumber;
            }
            return nVersion;
         }
      }

      /// <summary>
      /// Adds a local file or directory as a member of the project
      /// specified by the current <see cref="VSS6Item" /> object.
      /// </summary>
      /// 
      /// <param name="Local">Local file system path to be added (required).</param>
      /// <param name="Comment">Comment associated with the Add (required).</param>
      /// <param name="iFlags">Add flags (required).</param> 
      /// <para>
      /// Flags may be any combination of the following values:
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEST - Automatically determine whether a file is binary 
      /// or a text file. Other bit-flag bits are ignored if this flag is set. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEXT - The file is a text file. VSS may apply end-of-line 
      /// conversions, if necessary, and can do file differences on the file. 
      /// Other bit-flag bits are ignored.
      /// </para>
      /// <para>
      /// VSSFLAG_BINBINARY - The file is binary and will be copied byte by byte 
      /// without any end-of-line conversions. File differences will show that 
      /// the files are binary and different. 
      /// </para>
      /// <para>
      /// VSSFLAG_FILCP - Checks if the file has already been added. VSS 
      /// performs a 32-bit cyclic redundancy check on the file and then checks 
      /// to see if the file has been added. 
      /// </para>
      /// <para>
      /// VSSFLAG_FILCPY - The file being added will not be moved, meaning that 
      /// once the VSSItem::Add method completes, the file will remain in its 
      /// original project while its logical project will be the database. 
      /// </para>
      /// <para>
      /// VSSFLAG_FILRO - The file being added will be given read-only 
      /// permissions. 
      /// </para>
      /// <para>
      /// VSSFLAG_FILREPL - If the file being added already exists, replace 
      /// it with this file. 
      /// </para>
      /// <para>
      /// VSSFLAG_FILWR - The file being added will be given read-write 
      /// permissions. 
      /// </para>
      /// <para>
      /// VSSFLAG_NDACON - If the file already exists (has been previously 
      /// added) within the current project, Add will create a new independent 
      /// file, not maintaining a link to the original file. 
      /// </para>
      /// <para>
      /// VSSFLAG_NDAROO - If the file already exists (has been previously added) 
      /// within the current project, Add will mark any subsequent VSSItem::Get 
      /// calls for the file as read-only (BUG) and will not maintain a link to 
      /// the original file. 
      /// </para>
      /// <para>
      /// VSSFLAG_NDARRO - If the file already exists (has been previously added) 
      /// within the current project, Add will mark any subsequent VSSItem::Get 
      /// calls for the file as read-only (BUG) and maintain a link to the 
      /// original file. 
      /// </para>
      /// <para>
      /// VSSFLAG_NDAYC - If the file already exists (has been previously added) 
      /// within the current project, Add will create a new independent file, 
      /// not maintaining a link to the original file. 
      /// </para>
      /// <para>
      /// VSSFLAG_RECURSYES - Add all files and subdirectories (recursive add). 
      /// </para>
      /// <para>
      /// VSSFLAG_UPDASK - Prompt the user before updating changes made to the 
      /// current working directory. 
      /// </para>
      /// <para>
      /// VSSFLAG_UPDNO - Changes to the current working directory will not be 
      /// reflected as updates against the original copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_UPDUPD - Changes to the current working directory will be 
      /// reflected as updates against the original copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_RECURSNO - Do not add files and subdirectories (no recursive 
      /// add). 
      /// </para>
      /// 
      /// <param name="iEncoding">Text encoding to use for a file (required).</param> 
      /// <para>
      /// Encoding may be one of the following values:
      /// </para>
      /// <para>
      /// VSSENCODING_ANSI - The file is a text file. VSS may apply end-of-line 
      /// conversions, if necessary, and can do file differences on the file.
      /// </para>
      /// <para>
      /// VSSENCODING_BINARY - The file is binary and will be copied byte by byte 
      /// without any end-of-line conversions. File differences will show that 
      /// the files are binary and different.
      /// </para>
      /// <para>
      /// VSSENCODING_AUTODETECT - Automatically determine whether a file is 
      /// binary or text, *overriding* any other flag settings.
      /// </para>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      ///
      /// <returns>The VSS Item that was added or null.</returns>
      ///
      /// <remarks>
      /// This method is used in very rare, special cases we encounter
      /// at customer sites.  In most cases, <see cref="VSS6Item" />.Add(string strLocal, VSStoSOSFlags iFlags, string strComment)
      /// method will be used to add files to VSS.
      /// </remarks>
      public virtual IVSStoSOSItem Add(string Local, string Comment, VSStoSOSFlags iFlags,
                               VssToSOSEncoding iEncoding)
      {
         IVSStoSOSItem itemReturn = null;
         if (!_bDisposed)
         {
            IVSSItem itmTemp = null;
            try
            {
               // The encoding is added to the caller's flags: AUTODETECT adds BINTEST, BINARY adds
               // BINBINARY, and ANSI or any other value adds BINTEXT. Flags the caller already set
               // remain.
               switch (iEncoding)
               {
                  case VssToSOSEncoding.VSSENCODING_AUTODETECT:
                  {
                     iFlags |= VSStoSOSFlags.VSSFLAG_BINTEST;
                     break;
                  }
                  case VssToSOSEncoding.VSSENCODING_BINARY:
                  {
                     iFlags |= VSStoSOSFlags.VSSFLAG_BINBINARY;
                     break;
                  }
                  default:
                  {
                     iFlags |= VSStoSOSFlags.VSSFLAG_BINTEXT;
                     break;
                  }
               }

               // The new COM item belongs to the returned wrapper. It is released here only if
               // wrapping it fails.
               itmTemp = _vssItem.Add(Local, Comment, (int)iFlags);
               if (itmTemp != null)
               {
                  itemReturn = new VSS6Item(itmTemp);
               }
            }
            catch (Exception e)
            {
               if (itmTemp != null)
               {
                  Client.FinalReleaseComObject(itmTemp);
               }
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Add().  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
         }
         return itemReturn;
      }

      /// <summary>
      /// Creates a branched copy of this <see cref="VSS6Item" /> object.
      /// </summary>
      /// 
      /// <param name="Comment">Comment associated with the Branch (required).</param>
      /// <param name="iFlags">Add flags (required)</param>
      /// <para>
      /// Flags may be any combination of the following values:
      /// </para>
      /// <para>
      /// VSSFLAG_GETYES - Get files into the current working directory on 
      /// branch. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETYESNO - With multiple files, prompts whether or not to get 
      /// each file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETNONE - Default, do not get files to the current working 
      /// directory on branch. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPPROMPT - If the file exists in the working directory, 
      /// prompt whether or not to replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPREPLACE - If the file exists in the working directory, 
      /// replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETASK - If retrieving the file, prompt for filename and 
      /// location. 
      /// </para>
      /// 
      /// <returns>
      /// The branched <see cref="VSS6Item" /> object or null.
      /// </returns>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public virtual IVSStoSOSItem Branch(string Comment, VSStoSOSFlags iFlags)
      {
         IVSStoSOSItem itemReturn = null;
         if (!_bDisposed)
         {
            IVSSItem itmTemp = null;
            try
            {
               // On success the branched COM item belongs to the returned wrapper, and a null
               // result returns null.
               itmTemp = _vssItem.Branch(Comment, (int)iFlags);
               if (itmTemp != null)
               {
                  itemReturn = new VSS6Item(itmTemp);
               }
            }
            catch (Exception e)
            {
               if (itmTemp != null)
               {
                  Client.FinalReleaseComObject(itmTemp);
               }
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Branch().  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
         }
         return itemReturn;
      }

      /// <summary>
      /// Checks in changes made to a checked-out file in a VSS database.
      /// </summary>
      /// 
      /// <param name="Comment">Checkin comment (required)</param>
      /// <param name="Local">
      /// Name of file to check in (required only when the local name of 
      /// the working copy of the file is different than the <see cref="VSSItem" /> object)
      /// </param>
      /// <param name="iFlags">Checkin flags (required)</param>
      /// <para>
      /// Flags may be any combination of the following values:
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEST - Automatically determine whether a file is binary 
      /// or a text file. Other binary flag bits are ignored if this flag is 
      /// set. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEXT - The file is a text file. VSS applies will apply 
      /// end-of-line conversions, if necessary, and can do file differences 
      /// on the file. Other binary flag bits are ignored. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINBINARY - The file is binary and will be copied byte by 
      /// byte without any end-of-line conversions. File differences will show 
      /// that the files are binary and different. 
      /// </para>
      /// <para>
      /// VSSFLAG_CPASK - If the file checks in identically to the previous 
      /// version, VSS will ask whether or not to keep the file checked out. 
      /// </para>
      /// <para>
      /// VSSFLAG_CPNO - VSS will keep the file checked out if the checked-in 
      /// file is identical to the previous version. 
      /// </para>
      /// <para>
      /// VSSFLAG_CPYES - VSS will prompt whether or not to keep the file 
      /// checked out. 
      /// </para>
      /// <para>
      /// VSSFLAG_CPYNO - VSS will prompt whether or not to keep the file 
      /// checked out. 
      /// </para>
      /// <para>
      /// VSSFLAG_KEEPNO - VSS will not keep the file checked out after the 
      /// check-in. 
      /// </para>
      /// <para>
      /// VSSFLAG_KEEPYES - VSS will keep the file checked out after the 
      /// check-in. 
      /// </para>
      /// <para>
      /// VSSFLAG_REPASK - VSS will ask whether or not to replace the writable 
      /// copy in the working directory with the read-only copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_REPNO - VSS will not replace the writable copy in the 
      /// working directory with the read-only copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_REPPROMPT - VSS will prompt whether or not to replace the 
      /// writable copy in the working directory with the read-only copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_REPYES - VSS will replace the writable copy in the working 
      /// directory with the read-only copy. 
      /// </para>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public void Checkin(string Comment, string Local, VSStoSOSFlags iFlags)
      {
         if (!_bDisposed)
         {
            // Disposed items ignore the call. COM errors reach the caller without being logged.
            _vssItem.Checkin(Comment, Local, (int)iFlags);
         }
      }

      /// <summary>
      /// Checks out a file in a VSS database.
      /// </summary>
      /// 
      /// <param name="Comment">Checkout comment (required)</param>
      /// <param name="Local">Name of local file if saving under a different name or directory (optional)</param>
      /// <param name="iFlags">Checkout flags (required)</param>
      /// <para>
      /// Flags may be any combination of the following values:
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEST - Automatically determine whether a file is binary 
      /// or a text file. Other binary flag bits are ignored if this flag is 
      /// set. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEXT - The file is a text file. VSS applies will apply 
      /// end-of-line conversions, if necessary, and can do file differences 
      /// on the file. Other binary flag bits are ignored. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINBINARY - The file is binary and will be copied byte by 
      /// byte without any end-of-line conversions. File differences will show 
      /// that the files are binary and different. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETRONO - File remains read-write & the ReadOnly attribute is
      /// not set. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETRONO - The file will have the read-only attribute in 
      /// the current working directory and will be read-only when returned 
      /// to VSS. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETRORW - File remains read-write but the ReadOnly 
      /// attribute is set. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPPROMPT - If a file exists in the working directory, 
      /// prompt whether or not to replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPREPLACE - If a file exists in the working directory, 
      /// replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETYES - Get files into the current working directory on 
      /// branch. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETYESNO - With multiple files, prompts whether or not to get 
      /// each file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETNONE - Default, do not get files to the current working 
      /// directory on branch. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPPROMPT - If the file exists in the working directory, 
      /// prompt whether or not to replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPREPLACE - If the file exists in the working directory, 
      /// replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETASK - If retrieving the file, prompt for filename and 
      /// location. 
      /// </para>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public void Checkout(string Comment, string Local, VSStoSOSFlags iFlags)
      {
         if (!_bDisposed)
         {
            _vssItem.Checkout(Comment, Local, (int)iFlags);
         }
      }

      /// <summary>
      /// Destroys a file or project (files are not recoverable).
      /// </summary>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public void Destroy()
      {
         if (!_bDisposed)
         {
            _vssItem.Destroy();
         }
      }

      /// <summary>
      /// Gets the latest version from the VSS database and sets this file's last modified time.
      /// </summary>
      /// 
      /// <param name="Local">
      /// The name of the local file.  Can be an empty string.
      /// </param> 
      /// <param name="iGetFlags">VSSFLAG_GET* constants.</param>
      /// <para>
      /// iGetFlags may be any combination of the following values:
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEST - Automatically determine whether a file is binary 
      /// or a text file. Other binary flag bits are ignored if this flag is 
      /// set. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEXT - The file is a text file. VSS applies will apply 
      /// end-of-line conversions, if necessary, and can do file differences 
      /// on the file. Other binary flag bits are ignored. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINBINARY - The file is binary and will be copied byte by 
      /// byte without any end-of-line conversions. File differences will show 
      /// that the files are binary and different. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETRONO - File remains read-write & the ReadOnly attribute is
      /// not set. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETRONO - The file will have the read-only attribute in 
      /// the current working directory and will be read-only when returned 
      /// to VSS. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETRORW - File remains read-write but the ReadOnly 
      /// attribute is set. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPPROMPT - If a file exists in the working directory, 
      /// prompt whether or not to replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPREPLACE - If a file exists in the working directory, 
      /// replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETYES - Get files into the current working directory on 
      /// branch. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETYESNO - With multiple files, prompts whether or not to get 
      /// each file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETNONE - Default, do not get files to the current working 
      /// directory on branch. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPPROMPT - If the file exists in the working directory, 
      /// prompt whether or not to replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETREPREPLACE - If the file exists in the working directory, 
      /// replace the file. 
      /// </para>
      /// <para>
      /// VSSFLAG_GETASK - If retrieving the file, prompt for filename and 
      /// location. 
      /// </para>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public void Get(string Local, VSStoSOSFlags iFlags)
      {
         if (!_bDisposed)
         {
            // The path the COM call writes back through ref goes only to this method's copy of
            // Local and is not returned.
            _vssItem.Get(ref Local, (int)iFlags);
         }
      }

      /// <summary>
      /// Gets the checked out versions of a file or project.
      /// </summary>
      /// 
      /// <returns>
      /// A list of <see cref="VSS6Checkout" /> items (empty if there are none).
      /// </returns>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public VSStoSOSCheckouts GetCheckouts()
      {
         // The returned list is empty when the item is disposed or has no checkouts. Each checkout
         // belongs to its VSS6Checkout wrapper, and only the collection is released here.
         VSStoSOSCheckouts vssReturn = new VSStoSOSCheckouts();
         if (!_bDisposed)
         {
            IVSSCheckouts vssCheckouts = null;
            try
            {
               vssCheckouts = _vssItem.Checkouts;
               if (vssCheckouts != null && (vssCheckouts.Count > 0) )
               {
                  foreach(IVSSCheckout itmTemp in vssCheckouts)
                  {
                     vssReturn.Add( new VSS6Checkout( itmTemp ) );
                  }
               }
            }
            catch (Exception e)
            {
               vssReturn.Clear();
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Checkouts.  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssCheckouts != null)
               {
                  Client.FinalReleaseComObject(vssCheckouts);
               }
            }
         }
         return vssReturn;
      }

      /// <summary>
      /// This function retrieves a specific index from a file's checkout collection.
      /// </summary>
      /// 
      /// <param name="nIdx">The index.</param>
      /// 
      /// <returns>
      /// A <see cref="VSS6Checkout"/> object or null if there are no checkouts.
      /// </returns>
      /// 
      /// <remarks>Note the index starts at 1, NOT 0.</remarks>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      public IVSStoSOSCheckout GetCheckout(int nIdx)
      {
         IVSStoSOSCheckout vssReturn = null;
         if (!_bDisposed)
         {
            IVSSCheckouts vssCheckouts = null;
            try
            {
               vssCheckouts = _vssItem.Checkouts;
               // With no checkouts, null is returned without indexing. The index is 1-based, as
               // the remarks state.
               if (vssCheckouts != null && (vssCheckouts.Count > 0) )
               {
                  IVSSCheckout itmTemp = null;
                  try
                  {
                     // The inner catch releases the checkout if wrapping it failed. The outer
                     // catch then logs again and rethrows the same exception.
                     itmTemp = vssCheckouts[nIdx];
                     if (itmTemp != null)
                     {
                        vssReturn = new VSS6Checkout(itmTemp);
                     }
                  }
                  catch (Exception e)
                  {
                     if (itmTemp != null)
                     {
                        Client.FinalReleaseComObject(itmTemp);
                     }
                     SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Checkouts[].  {0}", e.Message);
                     throw; // Pass the exception to the caller.
                  }
               }
            }
            catch (Exception e)
            {
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Checkouts().  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssCheckouts != null)
               {
                  Client.FinalReleaseComObject(vssCheckouts);
               }
            }
         }
         return vssReturn;
      }

      /// <summary>
      /// Gets the checked out project for the specified user or the default project.
      /// </summary>
      /// 
      /// <param name="strUser">The username.</param>
      /// <param name="strDefaultProj">The default project.</param>
      /// <param name="strCheckoutComment">The checkout comment.</param>
      /// 
      /// <returns>The checkout project or an empty string.</returns>
      public string GetCheckoutProjectForUser(string strUser, string strDefaultProj, out string strCheckoutComment)
      {
         string strProject = String.Empty;
         strCheckoutComment = String.Empty;
         if (!_bDisposed)
         {
            IVSSCheckouts vssCheckouts = null;
            IVSSCheckout itmTemp = null;
            try
            {
               vssCheckouts = _vssItem.Checkouts;
               if (vssCheckouts != null && (vssCheckouts.Count > 0) )
               {
                  String strCheckedoutUsername;
                  String strCheckedoutProject;
                  String strCheckedoutComment;
                  // Stays true until a checkout in the default project is found, then freezes the
                  // result.
                  bool bDefaultCheckoutNotFound = true;

                  // Result rule: the checkout project is the last one held by strUser, unless one
                  // matches strDefaultProj. In that case the first such match is kept and later
                  // checkouts no longer replace it. Users and projects are compared ignoring case.
                  foreach(IVSSCheckout i_itmTemp in vssCheckouts)
                  {
                     itmTemp = i_itmTemp;

                     strCheckedoutUsername = itmTemp.Username;
                     strCheckedoutProject = itmTemp.Project;
                     strCheckedoutComment = itmTemp.Comment;
                     // Each checkout is released as soon as its three fields are read, so it must
                     // not be used after this line.
                     Client.FinalReleaseComObject(itmTemp);

                     if ( (bDefaultCheckoutNotFound) && 
                          (0 == String.Compare(strCheckedoutUsername, strUser, true)) )
                     {
                        strProject = strCheckedoutProject;
                        strCheckoutComment = strCheckedoutComment;
                        if (0 == String.Compare(strCheckedoutProject, strDefaultProj, true))
                        {
                           bDefaultCheckoutNotFound = false;
                        }
                     }
                  }
               }
            }
            catch (Exception e)
            {
               // Errors are not passed on: the caller gets empty strings as if nothing were
               // checked out.
               strProject = String.Empty;
               strCheckoutComment = String.Empty;
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Checkouts or a Checkout Member.  {0}", e.Message);
            }
            finally
            {
               if (vssCheckouts != null)
               {
                  Client.FinalReleaseComObject(vssCheckouts);
               }
               itmTemp = null;
            }
         }
         return strProject;
      }

      /// <summary>
      /// Gets the CRC 32-bit checksum for this file object.
      /// </summary>
      /// 
      /// <returns>
      /// The CRC for the CURRENT version of this file object or -1 in case of exception.
      /// </returns>
      public int GetCRC(string strUserTempDir)
      {
         int nCRC = 0;
         if (!_bDisposed)
         {
            VSStoSOSFlags nGetFlags = VSStoSOSFlags.VSSFLAG_USERRONO |
                                   VSStoSOSFlags.VSSFLAG_REPREPLACE |
                                   VSStoSOSFlags.VSSFLAG_CMPFAIL;
            // The file is fetched into strUserTempDir under the item's own name, and an existing
            // file of that name there is replaced.
            string strLocal = Path.Combine(strUserTempDir, _vssItem.Name);

            try
            {
               _vssItem.Get(ref strLocal, (int)nGetFlags);
            }
            catch (Exception e)
            {
               // -1 only stands when Get failed and left no file. If a file of that name exists
               // after a failed Get, its checksum is returned instead. A disposed item returns 0.
               nCRC = -1;
               SOSLogger.ErrorFormat("Encountered an Exception on IVSSItem::Get().  {0}", e.Message);
            }

            if (File.Exists(strLocal))
            {
               // Under the default unchecked cast, a checksum above Int32.MaxValue comes back
               // negative. For example, 4294967295 becomes -1.
               nCRC = (int) SharedUtils.GetChecksum(strLocal);
               try
               {
                  // The temporary copy is deleted. A failed delete is ignored and leaves the file
                  // in the temp directory.
                  File.Delete(strLocal);
               }
               catch {}
            }
         }
         return nCRC;
      }

      /// <summary>
      /// This function returns a checksum for a file based on it's end of line (EOL) characters.
      /// </summary>
      /// 
      /// <param name="nSessionID">The session id</param>
      /// <param name="strTempDir">Temp directory or temporary data directory</param>
      /// <param name="nEOLFlags">The VSStoSOSFlags to use that affect our checksum calcuations for EOL characters.</param>
      /// <returns>The EOL-based file checksum</returns>
      public uint GetEOLCheckSum(int nSessionID, string strTempDir, VSStoSOSFlags nEOLFlags)
      {
         uint nChecksum = 0;

         if (!_bDisposed)
         {
            string strLocal = Path.Combine(strTempDir, _vssItem.Name);

            // The caller's EOL flags are combined with the fixed replace-and-fetch flags, so the
            // fetched copy carries the end-of-line form being checksummed.
            VSStoSOSFlags nGetFlags = nEOLFlags |
                                      VSStoSOSFlags.VSSFLAG_USERRONO |
                                      VSStoSOSFlags.VSSFLAG_REPREPLACE |
                                      VSStoSOSFlags.VSSFLAG_CMPFAIL;

            try
            {
               _vssItem.Get(ref strLocal, (int)nGetFlags);
            }
            catch (Exception e)
            {
               // 0 is the failure value here. A file left in the temp directory under this name is
               // still checksummed.
               nChecksum = 0;
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Get().  {0}", e.Message);
            }

            if (File.Exists(strLocal))
            {
               nChecksum = SharedUtils.GetChecksum(strLocal);
               try
               {
                  File.Delete(strLocal);
               }
               catch (Exception)
               {}
            }
         }
         return nChecksum;
      }

      /// <summary>
      /// Gets the collection of Items in this object.
      /// </summary>
      /// 
      /// <param name="IncludeDeleted">Whether or not to include deleted items.</param>
      /// <returns>
      /// A collection of <see cref="VSS6Item" /> items (empty if there are none).
      /// </returns>
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public virtual VSStoSOSItems GetItems(bool IncludeDeleted)
      {
         VSStoSOSItems vssReturn = new VSStoSOSItems();
         if (!_bDisposed)
         {
            IVSSItems vssItems = null;
            try
            {
               vssItems = _vssItem.get_Items(IncludeDeleted);
               if (vssItems != null && (vssItems.Count > 0) )
               {
                  foreach(IVSSItem itmTemp in vssItems)
                  {
                     vssReturn.Add( new VSS6Item( itmTemp ) );
                  }
               }
            }
            catch (Exception e)
            {
               // On failure the list is cleared before rethrowing, so callers never get a partial
               // list with an exception.
               vssReturn.Clear();
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Items().  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssItems != null)
               {
                  Client.FinalReleaseComObject(vssItems);
               }
            }
         }
         return vssReturn;
      }

      /// <summary>
      /// Gets the collection of filtered by vssType Items in this object.
      /// </summary>
      /// <param name="IncludeDeleted">Whether or not to include deleted items.</param>
      /// <param name="vssType">The <see cref="VSStoSOSItemType" /> of items to return.</param>
      /// <returns>
      /// A collection of <see cref="VSS6Item" /> items (empty if there are none).
      /// </returns>
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public virtual VSStoSOSItems GetItems(bool IncludeDeleted, VSStoSOSItemType vssType)
      {
         VSStoSOSItems vssReturn = new VSStoSOSItems();
         if (!_bDisposed)
         {
            IVSSItems vssItems = null;
            try
            {
               vssItems = _vssItem.get_Items(IncludeDeleted);
               if (vssItems != null && (vssItems.Count > 0) )
               {
                  // VSSITEM_FILE maps to type 1. Any other requested type maps to 0 (projects),
                  // and VSSITEM_INDETERMINATE returns every item.
                  int nType = (VSStoSOSItemType.VSSITEM_FILE == vssType) ? (int)VSSItemType.VSSITEM_FILE : (int)VSSItemType.VSSITEM_PROJECT;
                  foreach(IVSSItem itmTemp in vssItems)
                  {
                     if ( (itmTemp.Type == nType) || VSStoSOSItemType.VSSITEM_INDETERMINATE == vssType)
                     {
                        vssReturn.Add( new VSS6Item( itmTemp ) );
                     }
                     else
                     {
                        // Items that are not returned are released here. Returned items are owned
                        // by their new VSS6Item wrappers, which the caller disposes.
                        Client.FinalReleaseComObject(itmTemp);
                     }
                  }
               }
            }
            catch (Exception e)
            {
               vssReturn.Clear();
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Items() or one of the Item's members.  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssItems != null)
               {
                  Client.FinalReleaseComObject(vssItems);
               }
            }
         }
         return vssReturn;
      }

      /// <summary>
      /// This function gets a count of the links in this file object.
      /// </summary>
      /// 
      /// <returns>Count of links (zero if none).</returns>
      public int GetLinkCount()
      {
         int nLinkCount = 0;

         if (!_bDisposed)
         {
            IVSSItems vssItems = null;
            try
            {
               // We don't care which we get.
               vssItems = _vssItem.Links;
               if (vssItems != null)
               {
                  // Any link collection counts. Errors are logged and reported as zero links.
                  nLinkCount = vssItems.Count;
               }
            }
            catch (Exception e)
            {
               nLinkCount = 0;
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Links.  {0}", e.Message);
            }
            finally
            {
               if (vssItems != null)
               {
                  Client.FinalReleaseComObject(vssItems);
               }
            }
         }
         return nLinkCount;
      }
      
      /// <summary>
      /// This function returns a collection of Links in this file object.
      /// </summary>
      /// 
      /// <returns>A collection of <see cref="VSS6Item" /> links or an empty collection.
      /// </returns>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public virtual VSStoSOSItems GetLinks()
      {
         VSStoSOSItems vssReturn = new VSStoSOSItems();
         if (!_bDisposed)
         {
            IVSSItems vssItems = null;
            try
            {
               vssItems = _vssItem.Links;
               if (vssItems != null && (vssItems.Count > 0) )
               {
                  foreach(IVSSItem itmTemp in vssItems)
                  {
                     vssReturn.Add( new VSS6Item( itmTemp ) );
                  }
               }
            }
            catch (Exception e)
            {
               vssReturn.Clear();
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Links or one of it's items.  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssItems != null)
               {
                  Client.FinalReleaseComObject(vssItems);
               }
            }
         }
         return vssReturn;
      }

      /// <summary>
      /// This function returns the parent project for this item in VSS.
      /// </summary>
      /// 
      /// <returns>The <see cref="VSS6Item" /> parent or null.
      /// </returns>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      /// 
      public virtual IVSStoSOSItem GetParent()
      {
         IVSStoSOSItem itemReturn = null;
         if (!_bDisposed)
         {
            IVSSItem itemTemp = null;
            try
            {
               // A null parent, as for the root project, returns null.
               itemTemp = _vssItem.Parent;
               if (itemTemp != null)
               {
                  itemReturn = new VSS6Item(itemTemp);
               }
            }
            catch (Exception e)
            {
               if (itemTemp != null)
               {
                  Client.FinalReleaseComObject(itemTemp);
               }
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Parent.  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
         }
         return itemReturn;
      }

      public HybridDictionary GetPinnedHistory()
      {
         return _hdPinnedFiles;
      }

      /// <summary>
      /// Gets the size in bytes of the CURRENT version of this file object.
      /// </summary>
      /// 
      /// <returns>The file size or -1 in case of exception.</returns>
      public int GetSize(string strUserTempDir)
      {
         int nSize = 0;
         if (!_bDisposed)
         {
            VSStoSOSFlags nGetFlags = VSStoSOSFlags.VSSFLAG_USERRONO |
                                      VSStoSOSFlags.VSSFLAG_REPREPLACE |
                                      VSStoSOSFlags.VSSFLAG_CMPFAIL;
            string strLocal = Path.Combine(strUserTempDir, _vssItem.Name);
            try
            {
               _vssItem.Get(ref strLocal, (int)nGetFlags);
            }
            catch (Exception e)
            {
               // -1 stands only if no file with this name exists in the temp directory afterwards.
               nSize = -1;
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Get().  {0}", e.Message);
            }

            if (File.Exists(strLocal))
            {
               FileInfo fi = new FileInfo(strLocal);
               // Sizes above Int32.MaxValue bytes report -1. For example, a file of 2147483648
               // bytes gives -1.
               if (fi.Length <= Int32.MaxValue)
               {
                  nSize = (int) fi.Length;
               }
               else
               {
                  nSize = -1;
               }
               try
               {
                  File.Delete(strLocal);
               }
               catch (Exception)
               {}
            }
         }
         return nSize;   
      }

      /// <summary>
      /// This function returns a <see cref="VSS6Item" /> referring to the
      /// specified version of the file or project.
      /// </summary>
      /// 
      /// <param name="Version">
      /// The version number/date/label of the version to get.
      /// </param>
      /// 
      /// <returns>A VSSItem.</returns>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      public virtual IVSStoSOSItem GetVSSItemByVersion(object Version)
      {
         IVSStoSOSItem itemReturn = null;
         if (!_bDisposed)
         {
            IVSSItem itmTemp = null;
            try
            {
               // Version can be a number, a date or a label, as the summary states. The returned
               // wrapper owns the versioned COM item.
               itmTemp = _vssItem.get_Version(Version);
               if (itmTemp != null)
               {
                  itemReturn = new VSS6Item(itmTemp);
               }
            }
            catch (Exception e)
            {
               if (itmTemp != null)
               {
                  Client.FinalReleaseComObject(itmTemp);
               }
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Version().  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
         }
         return itemReturn;
      }

      /// <summary>
      /// Gets the date and version # of the most current version.
      /// </summary>
      /// 
      /// <param name="dtDate">Date/time of the most current version.</param>
      /// <param name="nVersionNumber">The version number of the most current version.</param>
      /// <remarks>
      /// This method is required because sometimes the most current version number
      /// is out of sync with the most current version's date in VSS.  This has only
      /// been observed in customer databases.  The symptom we see is that we show
      /// the correct current version number on the client (file properties), but
      /// we get the date and version info for the previous version in the history
      /// rather than the date/time of the most current version.  This was seen by
      /// comparing the info in VSS against "Version:" information in database 
      /// snapshot file.
      /// </remarks>
      public virtual void GetVSSVersionInfo(out DateTime dtDate, out int nVersionNumber)
      {
         // These defaults (1 January 1970, version 0) are returned when the item is disposed or no
         // history entry matches.
         DateTime dtReturn = new DateTime(1970, 1, 1);
         int      nReturn  = 0;

         if (!_bDisposed)
         {
            int nCurrentVersionNumber = _vssItem.VersionNumber;
            int nHistoryVersion       = 0;
            bool bVersionFound        = false;
            bool bWasVssHistory       = false;

            IVSSVersions vssVersions = null;
            // Looks for the history entry whose number equals the item's VersionNumber. If none is
            // found, it retries with the number one lower and fetches the history again on each
            // pass. It stops when a match is found, when the number drops below 1, or when a pass
            // yields no history. Example: VersionNumber 5 with history 4,3,2,1 finds nothing on
            // the first pass and returns version 4 with its date on the second.
            do
            {
               try
               {
                  vssVersions = _vssItem.get_Versions(0);
                  if (vssVersions != null)
                  {
                     bWasVssHistory = false;
                     foreach(IVSSVersion itmTemp in vssVersions)
                     {
                        bWasVssHistory = true;
                        nHistoryVersion = itmTemp.VersionNumber;

                        // Only the first match in a pass is kept, but the loop still runs to the
                        // end so every version object gets released.
                        if ((!bVersionFound) && (nHistoryVersion == nCurrentVersionNumber))
                        {
                           nReturn  = nHistoryVersion;
                           dtReturn = itmTemp.Date;
                           bVersionFound = true;
                        }

                        Client.FinalReleaseComObject(itmTemp);
                     }
                  }
               }
               catch (Exception e)
               {
                  SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Versions().  {0}", e.Message);
                  // Only a failure to read history escapes. A failure inside the loop is rethrown
                  // after the finally releases the collection.
                  throw; // Pass the exception to the caller.
               }
               finally
               {
                  if (vssVersions != null)
                  {
                     Client.FinalReleaseComObject(vssVersions);
                     // Reset to null so the next pass's finally does not release the previous
                     // collection a second time.
                     vssVersions = null;
                  }
               }

               nCurrentVersionNumber--;
            }while (
                     (!bVersionFound) && 
                     (nCurrentVersionNumber >= 1) && 
                     (bWasVssHistory != false) 
                    ); 
         }
         dtDate          = dtReturn;
         nVersionNumber  = nReturn;
      }

      /// <summary>
      /// This function returns a collection of <see cref="VSS6Version" /> objects 
      /// for a file or project.
      /// </summary>
      /// 
      /// <param name="iFlags">The VSS Flags to use for GetVersions</param>
      ///
      /// <returns>
      /// The collection of versions.
      /// </returns>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public VSStoSOSVersions GetVersions(VSStoSOSFlags iFlags)
      {
         VSStoSOSVersions vssReturn = new VSStoSOSVersions();
         if (!_bDisposed)
         {
            IVSSVersions vssVersions = null;
            try
            {
               bool bVersionFound = false;
               vssVersions = _vssItem.get_Versions((int)iFlags);
               if (vssVersions != null)
               {
                  foreach(IVSSVersion itmTemp in vssVersions)
                  {
                     // An empty history is treated as a failure (ServerException 400), even though
                     // no COM call failed.
                     bVersionFound = true;
                     vssReturn.Add( new VSS6Version( itmTemp ) );
                  }
               }

               if (!bVersionFound)
               {
                  // No versions found; bad path or no permissions, etc.
                  throw new ServerException(ProtocolMessage.OPERATION_FAILED, "No versions for " + Name);
               }
            }
            catch (Exception e)
            {
               vssReturn.Clear();
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Versions() or one of it's items.  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssVersions != null)
               {
                  Client.FinalReleaseComObject(vssVersions);
               }
            }
         }
         return vssReturn;
      }

      /// <summary>
      /// This function returns a collection of <see cref="VSS6Version" /> objects 
      /// for a file or project.
      /// </summary>
      /// 
      /// <param name="vssDB">
      /// The <see cref="IVSStoSOSDatabase" /> object we are dealing with.
      /// </param>
      /// <param name="nSessionID">
      /// The SourceOffSite session ID.
      /// </param>
      /// <param name="iFlags">The VSS Flags to use for GetVersions</param>
      /// <param name="dtFrom">Get versions from and including this date.</param>
      /// <param name="dtTo">Get versions through and including this date.</param>
      /// <param name="strUsername">Only get versions with this username.</param>
      /// <param name="strFilterLabel">Only get versions that are (not) Labels.</param>
      ///
      /// <returns>
      /// The collection of versions or an empty collection.
      /// </returns>
      /// 
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public virtual VSStoSOSVersions GetVersions(IVSStoSOSDatabase vssDB, int nSessionID,
                                          VSStoSOSFlags iFlags, 
                                          DateTime dtFrom, DateTime dtTo,
                                          string strUsername, string strFilterLabel)
      {
         VSStoSOSVersions vssReturn = new VSStoSOSVersions();
         if (!_bDisposed)
         {
            IVSSVersions vssVersions = null;
            try
            {
               bool bVersionFound = false;
               vssVersions = _vssItem.get_Versions((int)iFlags);
               if (vssVersions != null)
               {
                  bool bFinished = false;
                  DateTime dvssDate;
                  DateTime dDate;
                  foreach(IVSSVersion itmTemp in vssVersions)
                  {
                     bVersionFound = true;

                     // Skip version if IVSSVersion date is greater than 'From:' date
                     if (!bFinished)
                     {
                        // Dates are cut to whole seconds before comparing, so a version stamped
                        // 10:00:00.700 still matches a dtTo of 10:00:00.
                        dvssDate = itmTemp.Date;
                        dDate = new DateTime(dvssDate.Year, dvssDate.Month, dvssDate.Day, 
                                             dvssDate.Hour, dvssDate.Minute, dvssDate.Second);
                        // History arrives newest first, so the first version older than dtFrom
                        // ends the range. Every later version is only released. DateTime.MinValue
                        // means no lower or upper bound.
                        if (dtFrom != DateTime.MinValue && dDate < dtFrom)
                        {
                           Client.FinalReleaseComObject(itmTemp);
                           bFinished = true;
                        }
                        else if (dtTo != DateTime.MinValue && dDate > dtTo)
                        {
                           Client.FinalReleaseComObject(itmTemp);
                        }
                        else if (strUsername != null && String.Compare(strUsername, itmTemp.Username, true) != 0)
                        {
                           Client.FinalReleaseComObject(itmTemp);
                        }
                        else if ( (strFilterLabel != null && strFilterLabel.Length > 0 && 
                                   string.IsNullOrEmpty(itmTemp.Label)) ||
                                  (strFilterLabel == null && !string.IsNullOrEmpty(itmTemp.Label)) )
                        {
                           Client.FinalReleaseComObject(itmTemp);
                        }
                        else
                        {
                           vssReturn.Add( new VSS6Version( itmTemp ) );
                        }
                     }
                     else
                     {
                        Client.FinalReleaseComObject(itmTemp);
                     }
                  }
               }

               // An empty history counts as a failure (ServerException 400). The catch below logs
               // it, clears the list and rethrows it.
               if (!bVersionFound)
               {
                  // No versions found; bad path or no permissions, etc.
                  throw new ServerException(ProtocolMessage.OPERATION_FAILED, "No versions for " + Name);
               }
            }
            catch (Exception e)
            {
               vssReturn.Clear();
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Versions() or one of it's items.  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssVersions != null)
               {
                  Client.FinalReleaseComObject(vssVersions);
               }
            }
         }
         return vssReturn;
      }

      /// <summary>
      /// This function returns a collection of <see cref="VSS6Version" /> objects 
      /// for a file or project.
      /// </summary>
      /// 
      /// <param name="vssDB">
      /// The <see cref="IVSStoSOSDatabase" /> object we are dealing with.
      /// </param>
      /// <param name="nSessionID">
      /// The SourceOffSite session ID.
      /// </param>
      /// <param name="iFlags">The VSS Flags to use for GetVersions</param>
      /// <param name="strFromLabel">Get versions from version with this label.</param>
      /// <param name="strToLabel">Get versions through version with this label.</param>
      /// <param name="strUsername">Only get versions with this username.</param>
      /// <param name="strFilterLabel">Only get versions that are (not) Labels.</param>
      ///
      /// <returns>
      /// The collection of versions or an empty collection.
      /// </returns>
      /// 
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public virtual VSStoSOSVersions GetVersions(IVSStoSOSDatabase vssDB, int nSessionID,
                                          VSStoSOSFlags iFlags, 
                                          String strFromLabel, String strToLabel,
                                          string strUsername, string strFilterLabel)
      {
         VSStoSOSVersions vssReturn = new VSStoSOSVersions();
         if (!_bDisposed)
         {
            IVSSVersions vssVersions = null;
            try
            {
               bool  bVersionFound = false;
               vssVersions = _vssItem.get_Versions((int)iFlags);

               if (vssVersions != null)
               {
                  // Labels are compared in lower case, so "Release" and "RELEASE" name the same
                  // label. The 'From' and 'To' flags are set only for non-null labels.
                  bool bCheckFrom   = (null != strFromLabel);                    // skipping versions until we find 'From:' label?
                  bool bCheckTo     = (null != strToLabel);                      // skipping versions after 'To:' label was found?
                  bool bFromFound   = false;                                     // Found 'From:' label          
                  bool bToFound     = false;                                     // Found 'To:' label
                  bool bFinished    = false;                                     // Finished taking versions to output
                  bool bSkip        = false;                                     // skip this version
                  String  strCurrLabel = "";                                           // Label of current version we are iterating
                  String  strToLabelLC = "";                                           // Lowercased 'To:' label
                  String  strFromLabelLC = "";                                         // Lowercased 'From:' label
                  string  strException = "";                                           // Save exception string if thrown, use in ServerException()
                  bool  bLabelsSame = false;                                 // 'From:' and 'To:' labels are the same 
                  bool  bTake = false;                                           // version lies in the label range, check the other criteria
                  
                  // Convert labels to lowercase to make comparison cover non-canonical use of uppercase and lowercase
                  if (bCheckFrom)
                     strFromLabelLC = strFromLabel.ToLower();
                  if (bCheckTo)
                     strToLabelLC = strToLabel.ToLower();

                  //
                  // strFromLabel == strToLabel - ETC: 1v visible version
                  //
                  if (bCheckFrom)
                  {
                     // Equal 'From' and 'To' labels (case ignored, both non-empty) select exactly
                     // one version: the one carrying that label. Marking 'From' found at the same
                     // moment as 'To' makes every later version fall into the skip branches.
                     if (bCheckTo && strFromLabel.Length > 0 && strToLabel.Length > 0 && 0 == String.Compare(strFromLabel, strToLabel, true))
                        bLabelsSame = true;
                  }

                  // Versions are walked newest first. The 'To' label is met first and opens the
                  // range, the 'From' label closes it, and everything after it is skipped. With
                  // only 'From' given, every version down to and including the 'From' version is
                  // kept. With only 'To' given, the scan starts at the 'To' version.
                  foreach(IVSSVersion itmTemp in vssVersions)
                  {
                     bVersionFound = true;

                     if (bFinished)
                     {
                        Client.FinalReleaseComObject(itmTemp);
                     }
                     else
                     {
                        bTake        = false;
                        bSkip        = false;
                        // UNLABELED VERSION
                        strCurrLabel = (itmTemp.Label).ToLower();
                        // Unlabelled versions are decided here alone. When 'To' is set, they are
                        // kept only after 'To' was seen and, when 'From' is set, before 'From' was
                        // seen. When only 'From' is set, they are kept until 'From' was seen.
                        if ("" == strCurrLabel)
                        {
                           if (bCheckTo) // To is defined
                           {
                              if (bToFound)
                              {
                                 if (bCheckFrom)
                                 {
                                    if (!bFromFound)
                                       bTake = true;
                                    else
                                       bSkip = true;
                                 }
                                 else
                                    bTake = true;
                              }
                              else
                                 bSkip = true;
                           }
                           else if (bCheckFrom) // Only from is defined
                           {
                              if (bFromFound)
                                 bSkip = true;
                              else
                                 bTake = true;
                           }
                        }

                        // LABELLED VERSIONS

                        //
                        // TO label 
                        //
                        if (!bSkip && !bTake)
                        {
                           // Before 'To' is seen, a labelled version is skipped unless its label
                           // is the 'From' label. That case falls through to the 'From' check
                           // below, which reports the labels as out of order.
                           if (bCheckTo && !bToFound)           // Check versions if we're in range defined by 'To' and not found any label yet
                           {
                              if (strCurrLabel == strToLabelLC)
                              {
                                 bToFound = true; bTake = true;                  
                                 if (bLabelsSame) // ETC 1 visible version
                                 {
                                    bFromFound = true;
                                 }
                              }
                              else if (strCurrLabel != strFromLabelLC)
                              {
                                 // A labelled version that is neither the 'To' nor the 'From'
                                 // label, seen before 'To', is outside the range.
                                 bSkip = true; 
                              }
                           }
                        }

                        //
                        // check FROM label
                        //
                        if (!bSkip && !bTake)
                        {
                           if (bCheckFrom)
                           {
                              // Already found 'From:' label
                              if (bFromFound)
                              {
                                 // Once the 'From' version has been taken, nothing older belongs
                                 // to the range.
                                 bSkip = true;
                              }
                              // Haven't found 'From:' label but this is 'From:' label
                              else if (strCurrLabel == strFromLabelLC)        
                              {
                                 if (bCheckTo)
                                 {
                                    if (bToFound)
                                    {
                                       bFromFound = true;
                                       bTake = true;
                                    }
                                    else
                                    {
                                       // Meeting 'From' before 'To' in newest-first order means
                                       // the range is reversed. The loop keeps running only to
                                       // release the remaining versions, and the message is thrown
                                       // as ServerException 430 after the loop.
                                       strException = "'From' label " + strFromLabel + " found before 'To' label " + strToLabel + ".";
                                       SOSLogger.ErrorFormat("{0}", strException);
                                       bFinished = true;
                                    }
                                 }
                                 else
                                 {
                                    bFromFound = true;
                                    bTake = true;
                                 }
                              }
                              else
                              {
                                 // A labelled version that lies between the two bounds is kept and
                                 // still goes through the user and label filters below.
                                 bTake = true;
                              }
                           }
                        }

                        //
                        // Check other criterions, on every version the range keeps
                        // 
                        if (!bSkip)
                        {
                           if (strUsername != null && String.Compare(strUsername, itmTemp.Username, true) != 0)
                           {
                              bSkip = true;
                           }
                           // Label filter rule: null hides labelled versions, a non-empty string
                           // keeps only labelled versions, and an empty string applies no label
                           // filter.
                           if (strFilterLabel != null)            // "SHOW LABELS"?
                           {
                              if (strFilterLabel.Length > 0 && string.IsNullOrEmpty(itmTemp.Label))    
                              {
                                 bSkip = true;
                              }
                           }
                           else                                   // Don't "SHOW LABELS", skip versions that has labels
                           {
                              if (!string.IsNullOrEmpty(itmTemp.Label))    
                              {
                                 bSkip = true;
                              }
                           }
                        }

                        //
                        // Show or don't show IVSSversions 
                        //
                        if (!bSkip)
                        {
                           vssReturn.Add( new VSS6Version( itmTemp ) );
                        }
                        else
                        {
                           Client.FinalReleaseComObject(itmTemp);
                        }
                     }
                  } // for-each IVSSVersion

                  //
                  // ERROR: early exit because wrong order of labels, strException tells the reason
                  //
                  if (bFinished)
                  {
                     throw new ServerException(ProtocolMessage.FROM_LABEL_FOUND_BEFORE_TO, strException);
                  }
               
                  //
                  // ERROR: there was one or two labels and they were not in history
                  //

                  // neither 'To:' nor 'From:' found
                  if (bCheckTo && !bToFound)
                  {
                     // Missing both labels is reported as 429 before the single-label checks, so a
                     // caller sees one combined error rather than 428.
                     if (bCheckFrom && !bFromFound)
                     {
                        strException = "'From' label " + strFromLabel + " and 'To' label " + strToLabel + " not found.";
                        SOSLogger.ErrorFormat("{0}", strException);
                        throw new ServerException(ProtocolMessage.BOTH_LABELS_NOT_FOUND, strException);
                     }
                  }

                  // The 'To' label was given but never matched in the history: 428.
                  if (bCheckTo && !bToFound)
                  {
                     strException = "'To' label " + strToLabel + " not found.";
                     SOSLogger.ErrorFormat("{0}", strException);
                     throw new ServerException(ProtocolMessage.TO_LABEL_NOT_FOUND, strException);
                  }
                     
                  // The 'From' label was given but never matched: 427. This can only be reached
                  // once 'To' was found or was not given.
                  if (bCheckFrom && !bFromFound)
                  {
                     strException = "'From' label " + strFromLabel + " not found.";
                     SOSLogger.ErrorFormat("{0}", strException);
                     throw new ServerException(ProtocolMessage.FROM_LABEL_NOT_FOUND, strException);
                  }
               }

               if (!bVersionFound)
               {
                  // No versions found; bad path or no permissions, etc.
                  throw new ServerException(ProtocolMessage.OPERATION_FAILED, "No versions for " + Name);
               }
            }
            catch (Exception e)
            {
               vssReturn.Clear();
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Versions() or one of it's items.  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssVersions != null)
               {
                  Client.FinalReleaseComObject(vssVersions);
               }
            }
         }
         return vssReturn;
      }

      /// <summary>
      /// This function determines if this file or project is checked out to the user.
      /// </summary>
      /// 
      /// <param name="strUser">The user to check against.</param>
      /// <param name="strProject">
      /// Optionally the project to check against.  If a string
      /// is passed in, only match is when both user and project are the same.
      /// </param>
      /// 
      /// <returns>
      /// True if file or project is checked out by user/project, false if not.
      /// </returns>
      public bool IsCheckedOutToUser(string strUser, string strProject)
      {
         bool bReturn = false;
         // A null or empty user is never reported as holding a checkout.
         if ( (!_bDisposed) && (strUser != null) && (strUser.Length > 0) )
         {
            IVSSCheckouts vssCheckouts = null;
            try
            {
               vssCheckouts = _vssItem.Checkouts;
               if (vssCheckouts != null && (vssCheckouts.Count > 0) )
               {
                  String strCheckedoutUsername;
                  String strCheckedoutProject;

                  // All checkouts are visited even after a match, so each one gets released.
                  foreach(IVSSCheckout itmTemp in vssCheckouts)
                  {
                     strCheckedoutUsername = itmTemp.Username;
                     strCheckedoutProject  = itmTemp.Project;
                     Client.FinalReleaseComObject(itmTemp);
                     
                     if (0 == String.Compare(strUser, strCheckedoutUsername, true))
                     {
                        // A null or empty strProject matches a checkout in any project.
                        if ( (strProject == null) || 
                             (strProject.Length == 0) ||
                             (0 == String.Compare(strProject, strCheckedoutProject, true)) )
                        {
                           bReturn = true;
                        }
                     }
                  }
               }
            }
            catch (Exception e)
            {
               // Errors are logged and reported as not checked out.
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Checkouts or one if it's items.  {0}", e.Message);
            }
            finally
            {
               if (vssCheckouts != null)
               {
                  Client.FinalReleaseComObject(vssCheckouts);
               }
            }
         }
         return bReturn;
      }

      /// <summary>
      /// Determines if the file object is different from the working copy.
      /// </summary>
      /// 
      /// <param name="Local">Name of local file.</param>
      /// 
      /// <returns>
      /// True if the file object is different from the working copy pointed 
      /// to by Local or False if it is the same file.
      /// </returns>
      public bool IsDifferent(string Local)
      {
         bool bReturn = false;
         if (!_bDisposed)
         {
            bReturn = _vssItem.get_IsDifferent(Local);
         }
         return bReturn;
      }

      public bool PinStatusConfirm()
      {
         bool bReturn = false;

         // Only files are probed. Projects always report not pinned.
         if ( (!_bDisposed) &&
              ((int)SourceSafe6TypeLib.VSSItemType.VSSITEM_FILE == _vssItem.Type) )
         {
            try
            {
               // Probes the pin by attempting a checkout that fetches nothing. If the checkout
               // succeeds, the undo restores the previous state and the method returns false.
               _vssItem.Checkout("", "", (int)SourceSafe6TypeLib.VSSFlags.VSSFLAG_GETNO);
               _vssItem.UndoCheckout("", (int)SourceSafe6TypeLib.VSSFlags.VSSFLAG_DELNOREPLACE);
            }
            catch (COMException e)
            {
               string strHexOut = string.Format("{0:x}", e.ErrorCode);
               // Only a COM error whose hexadecimal code ends in "d757" is read as pinned. Any
               // other COMException is logged and reported as not pinned. Exceptions of other
               // types are not caught here.
               if (strHexOut.EndsWith("d757"))
               {
                  bReturn = true;
               }
               else
               {
                  SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::Checkout or IVSSItem::UndoCheckout.  {0}", e.Message);
               }
            }
         }
         return bReturn;
      }

      public bool IsPinned(HybridDictionary hdPinnedHistory)
      {
         bool bRet = false;

         // Each match uses up one count from the caller's pinned history and removes the entry at
         // zero. An entry with count n therefore matches n items, and the caller's dictionary is
         // changed by this call.
         if ( (!_bDisposed) &&
              (hdPinnedHistory != null ) &&
              (hdPinnedHistory.Count > 0) )
         {
            int nCount = 0;
            // Keys are upper-cased, so the full spec is upper-cased before the lookup.
            string strTemp = _vssItem.Spec.ToUpper();

            if (hdPinnedHistory.Contains(strTemp))
            {
               nCount = (int)hdPinnedHistory[strTemp] - 1;
               if (0 == nCount)
               {
                  hdPinnedHistory.Remove(strTemp);
               }
               else
               {
                  hdPinnedHistory[strTemp] = nCount;
               }
               // The history only suggests a pin; PinStatusConfirm makes the final decision.
               bRet = PinStatusConfirm();
            }

            if (!bRet)
            {
               // Fallback when the full spec is not a key: the first key ending in "/" plus the
               // upper-cased item name counts as this item.
               string strSearch = ("/" + _vssItem.Name).ToUpper();
               foreach (string strKey in hdPinnedHistory.Keys)
               {
                  if (strKey.EndsWith(strSearch))
                  {
                     nCount = (int)hdPinnedHistory[strKey] - 1;
                     if (0 == nCount)
                     {
                        hdPinnedHistory.Remove(strKey);
                     }
                     else
                     {
                        hdPinnedHistory[strKey] = nCount;
                     }
                     bRet = PinStatusConfirm();
                     // This break must come right after the dictionary is changed. Changing a
                     // dictionary while enumerating its keys invalidates the enumerator, so
                     // continuing the loop would throw.
                     break;
                  }
               }
            }
         }
         return bRet;
      }

      /// <summary>
      /// This function applies a version label to the file with the specified comment.
      /// </summary>
      /// 
      /// <param name="Label">The name of the label.</param>
      /// <param name="Comment">The comment to use for the label action.</param>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      public void Label(string Label, string Comment)
      {
         if (!_bDisposed)
         {
            _vssItem.Label(Label, Comment);
         }
      }

      /// <summary>
      /// Moves the file or project specified by the <see cref="IVSSItem" /> object to the specified project.
      /// </summary>
      /// 
      /// <param name="vssNewParent">
      /// The <see cref="VSS6Item" /> project to move specified item to.
      /// </param>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public void Move(IVSStoSOSItem vssNewParent)
      {
         if (!_bDisposed)
         {
            // vssNewParent must be a VSS6Item. Any other IVSStoSOSItem implementation fails the
            // cast, and null fails the property access.
            _vssItem.Move( (VSSItem)((VSS6Item)vssNewParent).VSSItemSource );
         }
      }

      /// <summary>
      /// Creates a subproject and returns an <see cref="VSS6Item" /> object representing the created subproject.
      /// </summary>
      /// 
      /// <param name="Name">Name given to new subproject (required).</param>
      /// <param name="Comment">Comment associated with the NewSubproject (required).</param>
      /// 
      /// <returns>
      /// The new subproject or null.
      /// </returns>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      /// <exception cref="ServerException">An exception was encountered on behalf of the server.</exception>
      public virtual IVSStoSOSItem NewSubproject(string Name, string Comment)
      {
         IVSStoSOSItem itemReturn = null;
         if (!_bDisposed)
         {
            IVSSItem itmTemp = null;
            try
            {
               // The new subproject is owned by the returned wrapper and released here only if
               // wrapping throws.
               itmTemp = _vssItem.NewSubproject(Name, Comment);
               if (itmTemp != null)
               {
                  itemReturn = new VSS6Item(itmTemp);
               }
            }
            catch (Exception e)
            {
               if (itmTemp != null)
               {
                  Client.FinalReleaseComObject(itmTemp);
               }
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::NewSubproject().  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
         }
         return itemReturn;
      }

      public void PostProcessGetFileList()
      {
         if (_hdPinnedFiles != null)
         {
            _hdPinnedFiles.Clear();
         }
         // Dropping the reference makes GetPinnedHistory return null until the next
         // PreProcess4GetFileList.
         _hdPinnedFiles = null;
      }

      public bool PreProcess4GetFileList()
      {
         bool bSuccess = false;
         // The dictionary is created and cleared even on a disposed item, so GetPinnedHistory
         // returns an empty dictionary rather than stale entries.
         if (_hdPinnedFiles == null)
         {
            _hdPinnedFiles = new HybridDictionary();
         }
         _hdPinnedFiles.Clear();

         HybridDictionary hdUnpinCounts = new HybridDictionary();
         if (!_bDisposed)
         {
            IVSSVersions vssVersions = null;
            try
            {
               // Reads the project's own history, leaving out file histories and subprojects, to
               // find pin and unpin actions. History is assumed newest first, so an "Unpinned"
               // entry is counted before the older "Pinned" entry it undoes.
               vssVersions = _vssItem.get_Versions((int)(SourceSafe6TypeLib.VSSFlags.VSSFLAG_HISTIGNOREFILES | SourceSafe6TypeLib.VSSFlags.VSSFLAG_RECURSNO));
               if (vssVersions == null)
               {
                  // A null history returns false with an empty pin dictionary.
                  return bSuccess;
               }

               int nCount = 0;
               string strFile = string.Empty;
               foreach(IVSSVersion itmTemp in vssVersions)
               {
                  string strActionTemp = itmTemp.Action;
                  Client.FinalReleaseComObject(itmTemp);

                  if (strActionTemp.StartsWith("Unpinned"))
                  {
                     // The key is the text after the last '/', upper-cased, so unpin counts are
                     // kept per file name and case is ignored.
                     strFile = strActionTemp.Substring(strActionTemp.LastIndexOf('/') + 1).ToUpper();
                     if (!hdUnpinCounts.Contains(strFile))
                     {
                        nCount = 1;
                        hdUnpinCounts.Add(strFile, nCount);
                     }
                     else
                     {
                        nCount = (int)hdUnpinCounts[strFile] + 1;
                        hdUnpinCounts[strFile] = nCount;
                     }
                  }
                  else if (strActionTemp.StartsWith("Pinned"))
                  {
                     // "Pinned " is seven characters. Example: "Pinned foo.c to version 3" becomes
                     // "foo.c to version 3", then " to version" is found at index 5, giving the
                     // key "FOO.C". An action that starts with "Pinned" but lacks " to version"
                     // makes Substring throw, and the catch below rethrows it.
                     strFile = strActionTemp.Substring(7);
                     nCount = strFile.IndexOf(" to version");
                     strFile = strFile.Substring(0, nCount).ToUpper();

                     bool bOffsetByUnpin = false;
                     // A pin already offset by a newer unpin of the same name uses up one unpin
                     // count and is not recorded as pinned.
                     if (hdUnpinCounts.Contains(strFile))
                     {
                        nCount = (int)hdUnpinCounts[strFile] - 1;
                        if (0 == nCount)
                        {
                           hdUnpinCounts.Remove(strFile);
                        }
                        else
                        {
                           hdUnpinCounts[strFile] = nCount;
                        }
                        bOffsetByUnpin = true;
                     }

                     if (!bOffsetByUnpin)
                     {
                        // Pins without a matching newer unpin are counted per name, since several
                        // items of the same name can each carry one.
                        SOSLogger.DebugFormat("File {0} *might* be pinned.", strFile);
                        if (!_hdPinnedFiles.Contains(strFile))
                        {
                           nCount = 1;
                           _hdPinnedFiles.Add(strFile, nCount);
                        }
                        else
                        {
                           nCount = (int)_hdPinnedFiles[strFile] + 1;
                           _hdPinnedFiles[strFile] = nCount;
                        }
                     }
                  }
               }
               // Success means the whole history was scanned. Errors are rethrown, not reported as
               // false.
               bSuccess = true;
            }
            catch (Exception e)
            {
               SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Versions().  {0}", e.Message);
               throw; // Pass the exception to the caller.
            }
            finally
            {
               if (vssVersions != null)
               {
                  Client.FinalReleaseComObject(vssVersions);
               }
            }
         }
         return bSuccess;
      }

      private static void RecurseProject(IVSSItem vssItem, ref StringBuilder sbProjectTree)
      {
         IVSSItems vssItems = null;
         try
         {
            vssItems = vssItem.get_Items(false);
            if (vssItems != null && (vssItems.Count > 0) )
            {
               foreach(IVSSItem itmTemp in vssItems)
               {
                  // Type 0 is a project here, the same mapping GetItems uses when it maps files to
                  // 1. Files are skipped, but every child is released after any recursion into it.
                  if ((int)VSSItemType.VSSITEM_PROJECT == itmTemp.Type)
                  {
                     sbProjectTree.AppendFormat("{0}{1}", itmTemp.Name, "\r\n");
                     RecurseProject(itmTemp, ref sbProjectTree);
                  }
                  Client.FinalReleaseComObject(itmTemp);
               }
            }
         }
         catch (Exception e)
         {
            SOSLogger.ErrorFormat("Encountered a VSS Exception on IVSSItem::get_Items().  {0}", e.Message);
            throw; // Pass the exception to the caller.
         }
         finally
         {
            if (vssItems != null)
            {
               Client.FinalReleaseComObject(vssItems);
            }
         }
         // A blank line closes each project level. Names are not indented, so these blank lines
         // are the only sign of nesting.
         sbProjectTree.Append("\r\n");
      }

      /// <summary>
      /// Example for root "$/" holding one subproject A with no subprojects:
      /// "$/\r\nA\r\n\r\n\r\n\r\n". That is A's empty level, the root level and the final
      /// terminator. A file item yields its name followed by one blank line.
      /// </summary>
      public string GetProjectList()
      {
         StringBuilder sbProjectTree = new StringBuilder();
         if (!_bDisposed)
         {
            string strProject = _vssItem.Name;
            // An empty name is shown as "$/", the database root.
            if (string.IsNullOrEmpty(strProject))
            {
               strProject = "$/";
            }

            sbProjectTree.AppendFormat("{0}{1}", strProject, "\r\n");
            if ((int)VSSItemType.VSSITEM_PROJECT == _vssItem.Type)
            {
               RecurseProject(_vssItem, ref sbProjectTree);
            }
         }
         sbProjectTree.Append("\r\n");
         return sbProjectTree.ToString();
      }

      /// <summary>        
      /// Shares the specified VSSItem with this item.
      /// </summary>
      /// 
      /// <param name="vssItemToShare">The VSSItem to share (required).</param>
      /// <param name="Comment">
      /// Comment in the shared file's history describing the operation (required).
      /// </param>
      /// <param name="iFlags">
      /// This integer specifies the way the file or project specified in the 
      /// VSSItemToShare argument is to be shared (required).  If the VSSItemToShare 
      /// argument specifies a project, all projects that contain links to the project 
      /// specified in VSSItemToShare will be modified to contain links to the 
      /// specified project. If you do not specify one of the flags that sets or 
      /// clears the ability to check file checkins, the default behavior is 
      /// equivalent to turning that flag off.
      /// </param>
      /// <para>
      /// iFlags may be any combination of the following values:
      /// </para>
      /// <para>
      /// VSSFLAG_CHKEXC - Exclusive. You cannot check in any member projects 
      /// that contain the shared files. 
      /// </para>
      /// <para>
      /// VSSFLAG_SHARECROYES - With this flag, you can overwrite a shared file. The file that is shared with the project and its project links is overwritten by the new file. 
      /// </para>
      /// <para>
      /// VSSFLAG_SHARECRONO - This flag specifies that a shared file maintain 
      /// its own version history, baselines, and read-only settings. The system 
      /// does not prompt you with a dialog box. 
      /// </para>
      /// <para>
      /// VSSFLAG_SHARECROPROMPT - With this flag, you can overwrite shared 
      /// files only. Because no changes are made to other files, the system 
      /// does not prompt you before formation.
      /// </para>
      ///
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      public void Share(IVSStoSOSItem vssItemToShare,
                        string Comment,
                        VSStoSOSFlags iFlags)
      {
         if (!_bDisposed)
         {
            // vssItemToShare must be a VSS6Item, because its wrapped COM object is passed directly
            // to the COM API.
            _vssItem.Share( (VSSItem)((VSS6Item)vssItemToShare).VSSItemSource,
                            Comment, 
                            (int)iFlags);
         }
      }

      /// <summary>
      /// This method cancels any checkouts by the user on the file or all files in the project.
      /// </summary>
      /// 
      /// <param name="Local">The name and path of the file to uncheck out on import to VSS.</param>
      /// <param name="iFlags">
      /// iFlags may be any combination of the following values.  Make sure
      /// you set at least one of the BINARY flags (typically the VSSENCODING_AUTODETECT flag).
      /// </param>
      /// <para>
      /// iFlags may be any combination of the following values:
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEST - Automatically determine whether a file is binary 
      /// or a text file. Other binary flag bits are ignored if this flag is 
      /// set. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINTEXT - The file is a text file. VSS applies will apply 
      /// end-of-line conversions, if necessary, and can do file differences 
      /// on the file. Other binary flag bits are ignored. 
      /// </para>
      /// <para>
      /// VSSFLAG_BINBINARY - The file is binary and will be copied byte by 
      /// byte without any end-of-line conversions. File differences will show 
      /// that the files are binary and different. 
      /// </para>
      /// <para>
      /// VSSFLAG_FILCP - With this flag, VSS checks whether the previous copy 
      /// of the file contains an identical 32-bit CRC to the working version. 
      /// If so, the file is not logically checked in and VSS sets the local 
      /// modification time of the working copy to match the modification 
      /// time of the previous copy.
      /// </para>
      /// <para>
      /// VSSFLAG_KEEPNO - VSS will not keep the file checked out after the 
      /// check-in. 
      /// </para>
      /// <para>
      /// VSSFLAG_KEEPYES - VSS will keep the file checked out after the 
      /// check-in. 
      /// </para>
      /// <para>
      /// VSSFLAG_KEEPASK - VSS will ask whether or not to replace the writable 
      /// copy in the working directory with the read-only copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_REPNO - VSS will not replace the writable copy in the 
      /// working directory with the read-only copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_REPPROMPT - VSS will prompt whether or not to replace the 
      /// writable copy in the working directory with the read-only copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_REPYES - VSS will replace the writable copy in the working 
      /// directory with the read-only copy. 
      /// </para>
      /// <para>
      /// VSSFLAG_UCUNCHANGE - Use for unmodified or unchanged files. The 
      /// working copy of the file is deleted, the file's state remains the 
      /// same as it was at the last Check In or Label, and it is still 
      /// checked out to the user. The file is not changed. 
      /// </para>
      /// <para>
      /// VSSFLAG_UCDEL - The working copy of the file is deleted. VSS restores 
      /// the file's state as it was at the last Check In or Label, and it 
      /// remains checked out to the user. All changes that have been made to 
      /// the working copy are undone. 
      /// </para>
      /// 
      /// <exception cref="COMException">A VSS exception was encountered.</exception>
      public void UndoCheckout(string Local, VSStoSOSFlags iFlags)
      {
         if (!_bDisposed)
         {
            _vssItem.UndoCheckout(Local, (int)iFlags);
         }
      }
#endregion

#region IDisposable Members

      /// <summary>
      /// Releases any resources used by this <see cref="VSS6Item" /> object.
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         // After an explicit dispose the finalizer has nothing left to do.
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool bDisposing)
      {
         if (!_bDisposed)
         {
            // The pin dictionary is touched only on an explicit dispose. The COM item is released
            // on both paths.
            if (bDisposing)
            {
               PostProcessGetFileList();
            }

            Client.FinalReleaseComObject(_vssItem);
            _vssItem = null;
            // Set last; checking it at the top makes repeated Dispose calls do nothing.
            _bDisposed = true;
         }
      }

      public void DisposeFromList(bool bDisposing)
      {
         // Unlike Dispose(), this does not suppress finalization. The _bDisposed guard keeps the
         // later finalizer from releasing the COM item a second time.
         Dispose(bDisposing);
      }
#endregion
   }
}
