using System;

namespace ClassicService
{
	/// <summary>
	/// Wraps a VSSCheckout object.
	/// </summary>
	public class VSS6Checkout : IVSStoSOSCheckout
	{
		/// <summary>
		/// The VSS 6 Checkout object we are "wrapping".
		/// </summary>
		protected SourceSafe6TypeLib.IVSSCheckout _vssCheckout=null;

		private bool _bDisposed=false;

		/// <summary>
		/// Construct a VSS6Checkout wrapper around the respective VSS object.
		/// </summary>
		/// <param name="vss">the VSSCheckout object.</param>
		public VSS6Checkout(SourceSafe6TypeLib.IVSSCheckout vss)
		{
			// Rejecting null here means the getters can dereference the wrapped object without
			// checks until disposal.
			if(vss==null)
			{
				throw new System.ArgumentException("The VSSCheckout argument cannot be null.");
			}
			_vssCheckout = vss;
		}

		/// <summary>
		/// Release the managed and unmanaged resources when this gets garbage collected.
		/// </summary>
		~VSS6Checkout()
		{
			Dispose(false);
		}

		/// <summary>
		/// The vss comment for the checkout.
		/// </summary>
		public string Comment
		{
			get
			{
				string strRet=string.Empty;
				// After disposal every getter returns a default (empty string, DateTime.MinValue,
				// 0) instead of touching the released COM object.
				if(!_bDisposed)
				{
					strRet=_vssCheckout.Comment;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The date of the checkout.
		/// </summary>
		public DateTime Date
		{
			get
			{
				DateTime dtRet=DateTime.MinValue;
				if(!_bDisposed)
				{
					dtRet=_vssCheckout.Date;
				}
				return dtRet;
			}
		}

		/// <summary>
		/// The local spec of the checkout.
		/// </summary>
		public string LocalSpec
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssCheckout.LocalSpec;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The machine ON WHICH a checkout has taken place.
		/// </summary>
		public string Machine
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssCheckout.Machine;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The VSS Project (ie $/SourceSafe/ASP .Net) that hosts the files that have been checked-out.
		/// </summary>
		public string Project
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssCheckout.Project;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The Username responsible for the checkout.
		/// </summary>
		public string Username
		{
			get
			{
				string strRet=string.Empty;
				if(!_bDisposed)
				{
					strRet=_vssCheckout.Username;
				}
				return strRet;
			}
		}

		/// <summary>
		/// The version number.
		/// </summary>
		public int VersionNumber
		{
			get
			{
				int iRet=0;
				if(!_bDisposed)
				{
					iRet=_vssCheckout.VersionNumber;
				}
				return iRet;
			}
		}


		/// <summary>
		/// Release managed and unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			// Suppressed only after the release, because the finalizer would now have nothing left
			// to do.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Release managed and unmanaged resources here (VSSCheckout, Client.FinalReleaseComObject)
		/// </summary>
		/// <param name="bDisposing">whether to release managed and unmanaged resources or just the unmanaged resources.</param>
		protected virtual void Dispose(bool bDisposing)
		{
			if(!_bDisposed)
			{
				// Released on both the Dispose and finalizer paths; bDisposing does not change
				// what is freed.
				Client.FinalReleaseComObject(_vssCheckout);
				_vssCheckout = null;
				// Set last so a second call, including a later finalizer run, releases nothing
				// twice.
				_bDisposed=true;
			}
		}

		/// <summary>
		/// Call dispose from VSStoSOSCheckouts.
		/// </summary>
		/// <param name="bDisposing">whether to release managed and unmanaged resources or just the unmanaged resources.</param>
		public void DisposeFromList(bool bDisposing)
		{
			// No GC.SuppressFinalize here, so the finalizer still runs later, but it finds
			// _bDisposed set and does nothing.
			Dispose(bDisposing);
		}
	}
}
