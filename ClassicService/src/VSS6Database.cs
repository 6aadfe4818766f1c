/*
 * Wraps a SourceSafe6TypeLib VSSDatabase COM object behind IVSStoSOSDatabase in the same shape as
 * VSS2005Database, but hands out VSS6User and VSS6Item wrappers. The state fields are protected,
 * and GetCurrentVSSItem, GetVSSItem, Close, CleanupAfterProcessingMessage and Dispose(bool) are
 * virtual, so subclasses can change lookup and teardown. Once the instance is disposed, every
 * property and method that uses _db returns a default instead of touching the COM object.
 */
using System;

namespace ClassicService
{
	public class VSS6Database : IVSStoSOSDatabase, IDisposable
	{
		#region Private Data Membr
		protected  SourceSafe6TypeLib.VSSDatabase  _db;
		/// <summary>
		/// This is protected so subclasses can test it before touching _db, and it is set by
		/// Dispose(bool) or a failed constructor.
		/// </summary>
		protected  bool  _bDisposed;
		/// <summary>
		/// These two flags live only in this object, and nothing here passes them to _db.
		/// </summary>
		protected  bool  _bMultipleCheckouts;
		protected  bool  _bKeywordMasks;
		#endregion

		public VSS6Database()
		{
			try
			{
				_db = new SourceSafe6TypeLib.VSSDatabaseClass();
			}
			catch(Exception e)
			{
				// The instance is marked disposed before rethrowing, so the finalizer's
				// Dispose(false) skips the release.
				_bDisposed = true;
				if (_db != null)
				{
					Client.FinalReleaseComObject(_db);
				}
				_db = null;
				SOSLogger.ErrorFormat("Encountered a VSS Exception on VSSDatabase::VSSDatabase.  {0}", e.Message);
				throw;
			}
		}


		~VSS6Database()
		{
			Dispose(false);
		}

		#region IVSStoSOSDatabase Members

		public string CurrentProject
		{
			get
			{
				string sProject = string.Empty;
				if (!_bDisposed)
				{
					sProject = _db.CurrentProject;
				}
				return sProject;
			}
		}		
		public string DatabaseName
		{
			get
			{
				string sDatabaseName = string.Empty;
				if (!_bDisposed)
				{
					sDatabaseName = _db.DatabaseName;
				}
				return sDatabaseName;
			}
		}
		public VSStoSOSRights DefaultProjectRights
		{
			get
			{
				VSStoSOSRights retVal = VSStoSOSRights.VSSRIGHTS_INDETERMINATE;
				if (!_bDisposed)
				{
					retVal = (VSStoSOSRights)_db.DefaultProjectRights;
				}
				return retVal;
			}
		}
		public bool ProjectRightsEnabled
		{
			get
			{
				bool retVal = false;
				if (!_bDisposed)
				{
					retVal = _db.ProjectRightsEnabled;
				}
				return retVal;
			}
		}
		public bool MultipleCheckouts
		{
			get
			{
				return _bMultipleCheckouts;
			}
			set
			{
				_bMultipleCheckouts = value;
			}
		}		
		public bool KeywordMasks
		{
			get
			{
				return _bKeywordMasks;
			}
			set
			{
				_bKeywordMasks = value;
			}
		}		
		public string SrcSafeIni
		{
			get
			{
				string sSrcSafeIni = string.Empty;
				if (!_bDisposed)
				{
					sSrcSafeIni = _db.SrcSafeIni;
				}
				return sSrcSafeIni;
			}
		}		
		public string Username
		{
			get
			{
				string sUsername = string.Empty;
				if (!_bDisposed)
				{
					sUsername = _db.Username;
				}
				return sUsername;
			}
		}

		public IVSStoSOSUser GetUser(string Name)
		{
			IVSStoSOSUser retVal = null;
			if (!_bDisposed)
			{
				SourceSafe6TypeLib.IVSSUser vssUser = null;
				try
				{
					vssUser = _db.get_User(Name);
					if (vssUser != null)
					{
						// VSS6User now owns vssUser, and the catch hands it to
						// Client.FinalReleaseComObject only if an exception occurs before this
						// point.
						retVal = new VSS6User(vssUser);
					}
				}
				catch(Exception e)
				{
					if (vssUser != null)
					{
						Client.FinalReleaseComObject(vssUser);
					}
					SOSLogger.ErrorFormat("Encountered a VSS Exception on VSSDatabase::get_User().  {0}", e.Message);
					throw;
				}
			}
			return retVal;
		}		
		public virtual IVSStoSOSItem GetVSSItem(string Spec, bool Deleted)
		{
			IVSStoSOSItem retVal = null;
			if (!_bDisposed)
			{
				SourceSafe6TypeLib.IVSSItem vssItem = null;
				try
				{
					vssItem = _db.get_VSSItem(Spec, Deleted);
					if (vssItem != null)
					{
						retVal = new VSS6Item(vssItem);
					}
				}
				catch(Exception e)
				{
					// Errors are logged and swallowed, so callers get null both when _db returns
					// no item and when the lookup throws.
					if (vssItem != null)
					{
						Client.FinalReleaseComObject(vssItem);
					}
					SOSLogger.ErrorFormat("Encountered a VSS Exception on VSSDatabase::get_VSSItem().  {0}", e.Message);
				}
			}
			return retVal;
		}

		public virtual IVSStoSOSItem GetCurrentVSSItem(string Spec)
		{
			// This routes through the virtual GetVSSItem with Deleted set to false, so an override
			// of GetVSSItem also applies here.
			return GetVSSItem(Spec, false);
		}
		public void Open(string SrcSafeIni, string Username, string Password)
		{
			if (!_bDisposed)
			{
				_db.Open(SrcSafeIni, Username, Password);
			}
		}

		public virtual void Close()
		{
			if (!_bDisposed)
			{
				// Unlike VSS2005Database.Close, _db.Close is not called, so the wrapper is only
				// disposed and every accessor returns its default afterwards.
				Dispose();
			}
		}

		public virtual void CleanupAfterProcessingMessage()
		{
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
		
		protected virtual void Dispose(bool bDisposing)
		{
			// bDisposing is ignored, and the _bDisposed check makes repeated calls from Close,
			// Dispose() and the finalizer harmless.
			if (!_bDisposed)
			{
				Client.FinalReleaseComObject(_db);
				_db = null;
				_bDisposed = true;
			}
		}
	}
}
