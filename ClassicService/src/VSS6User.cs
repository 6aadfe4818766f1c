/*
 * Wraps one SourceSafe6TypeLib IVSSUser for IVSStoSOSUser and owns the COM object until Dispose or
 * the finalizer hands it to Client.FinalReleaseComObject. After that, Name returns an empty
 * string, Password writes are dropped and GetProjectRights reports VSSRIGHTS_NONE.
 */
using System;

namespace ClassicService
{
	public class VSS6User : IVSStoSOSUser, IDisposable
	{
		/// <summary>
		/// This constructor should only be called by the VSS6Database class.
		/// </summary>
		public VSS6User(SourceSafe6TypeLib.IVSSUser vss)
		{
			// Rejecting null here lets the members use _vssUser unchecked until disposal.
			if (vss == null)
			{
				throw new ArgumentException("The VSSUser argument cannot be null.");
			}
			_vssUser = vss;
		}

		~VSS6User()
		{
			Dispose(false);
		}

		#region Private Data Membr
		protected  SourceSafe6TypeLib.IVSSUser  _vssUser;
		private    bool                     _bDisposed;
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
			// The COM object has already been passed on for release, so the finalizer is
			// suppressed.
			GC.SuppressFinalize(this);
		}
		#endregion

		protected virtual void Dispose(bool bDisposing)
		{
			// This check makes repeated Dispose calls harmless, and bDisposing is not consulted.
			if (!_bDisposed)
			{
				Client.FinalReleaseComObject(_vssUser);
				_vssUser = null;
				_bDisposed = true;
			}
		}

	}
}
