/*
 * Wraps one SourceSafe2005TypeLib IVSSUser for IVSStoSOSUser and owns that COM object until
 * Dispose or the finalizer hands it to Client.FinalReleaseComObject. After that, every member
 * falls back to a default.
 */
using System;

namespace ClassicService
{
	public class VSS2005User : IVSStoSOSUser, IDisposable
	{
		public VSS2005User(SourceSafe2005TypeLib.IVSSUser vss)
		{
			// A null user is rejected here, so later members can use _vssUser without null checks
			// until disposal.
			if (vss == null)
			{
				throw new ArgumentException("The VSSUser argument cannot be null.");
			}
			_vssUser = vss;
		}

		~VSS2005User()
		{
			Dispose(false);
		}

		#region Private Data Membr
		protected  SourceSafe2005TypeLib.IVSSUser  _vssUser;
		private    bool  _bDisposed;
		#endregion

		#region IVSStoSOSUser Members

		public string Name
		{
			get
			{
				string sName = string.Empty;
				if (!_bDisposed)
				{
					sName = _vssUser.Name;
				}
				return sName;
			}
		}
		public string Password
		{
			// This property is write-only, and after disposal the value is silently dropped.
			set
			{
				if (!_bDisposed)
				{
					_vssUser.Password = value;
				}
			}
		}
		#endregion

		#region IVSSUser Members

		public VSStoSOSRights GetProjectRights(string Project)
		{
			// After disposal this reports VSSRIGHTS_NONE, unlike the database wrapper, which
			// defaults to VSSRIGHTS_INDETERMINATE.
			VSStoSOSRights retVal = VSStoSOSRights.VSSRIGHTS_NONE;
			if (!_bDisposed)
			{
				retVal = (VSStoSOSRights)_vssUser.get_ProjectRights(Project);
			}
			return retVal;
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion

		protected virtual void Dispose(bool bDisposing)
		{
			if (!_bDisposed)
			{
				Client.FinalReleaseComObject(_vssUser);
				_vssUser = null;
				_bDisposed = true;
			}
		}
	}
}
