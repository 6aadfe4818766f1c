/*
 * Wraps a SourceSafe2005TypeLib VSSDatabase COM object behind IVSStoSOSDatabase. Callers construct
 * it and call Open with an ini path and credentials. They then read properties or fetch users and
 * items, which come back wrapped in VSS2005User and VSS2005Item. After construction, every
 * property and method that uses _db first checks _bDisposed and returns a default once Close or
 * Dispose has run. Close, Dispose and the finalizer all go through Dispose(bool), which hands _db
 * to Client.FinalReleaseComObject at most once.
 */
using System;

namespace ClassicService
{
	public class VSS2005Database : IVSStoSOSDatabase, IDisposable
	{
		#region Private Data Membr
		protected  SourceSafe2005TypeLib.VSSDatabase  _db;
		/// <summary>
		/// Set by Dispose(bool) or by a failed constructor, and checked before every later use of
		/// _db.
		/// </summary>
		private    bool  _bDisposed;
		/// <summary>
		/// MultipleCheckouts and KeywordMasks are kept only in these fields and are never read from
		/// or passed to _db.
		/// </summary>
		private    bool  _bMultipleCheckouts;
		private    bool  _bKeywordMasks;
		#endregion
	
		public VSS2005Database()
		{
			try
			{
				_db = new SourceSafe2005TypeLib.VSSDatabaseClass();
			}
			catch(Exception e)
			{
				// The instance is marked disposed before rethrowing, so the finalizer's
				// Dispose(false) call skips the release.
				_bDisposed = true;
				if (_db != null)
				{
					Client.FinalReleaseComObject(_db);
				}
				_db = null;
				SOSLogger.ErrorFormat("Encountered a VSS Exception on VSSDatabase::VSSDatabase().  {0}", e.Message);
				throw;
			}
		}


		~VSS2005Database()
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
				// After disposal this reports VSSRIGHTS_INDETERMINATE instead of a rights value.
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
				SourceSafe2005TypeLib.IVSSUser vssUser = null;
				try
				{
					vssUser = _db.get_User(Name);
					if (vssUser != null)
					{
						// On success the new VSS2005User owns vssUser and hands it to
						// Client.FinalReleaseComObject when disposed. The catch passes it on only
						// when an exception occurs first.
						retVal = new VSS2005User(vssUser);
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
				SourceSafe2005TypeLib.IVSSItem vssItem = null;
				try
				{
					vssItem = _db.get_VSSItem(Spec, Deleted);
					if (vssItem != null)
					{
						retVal = new VSS2005Item(vssItem);
					}
				}
				catch(Exception e)
				{
					// Unlike GetUser, errors are logged and not rethrown, so a null result means
					// either that no item came back or that the lookup failed.
					if (vssItem != null)
					{
						Client.FinalReleaseComObject(vssItem);
					}
					SOSLogger.ErrorFormat("Encountered a VSS Exception on VSSDatabase::get_VSSItem().  {0}", e.Message);
				}
			}
			return retVal;
		}
		
		public IVSStoSOSItem GetCurrentVSSItem(string Spec)
		{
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
				// The COM database is closed before Dispose hands it off, and every accessor
				// returns its default afterwards.
				_db.Close();
				Dispose();
			}
		}

		public virtual void CleanupAfterProcessingMessage()
		{
		}

		public void Dispose()
		{
			Dispose(true);
			// Explicit disposal has already handed _db off, so the finalizer does not need to run.
			GC.SuppressFinalize(this);
		}
		#endregion
		
		protected virtual void Dispose(bool bDisposing)
		{
			// bDisposing is not consulted, so the finalizer and Dispose() take the same path, and
			// the _bDisposed check makes repeated calls harmless.
			if (!_bDisposed)
			{
				Client.FinalReleaseComObject(_db);
				_db = null;
				_bDisposed = true;
			}
		}
	}
}
